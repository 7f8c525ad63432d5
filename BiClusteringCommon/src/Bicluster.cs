/*
 * Holds biclusters as two lists of integer indices, and the tasks that find and score them.
 * cluster1 picks rows of the data matrix and cluster2 picks columns, as AverageCorrelationValue
 * shows. Bicluster compares two biclusters with Jaccard or Levenshtein measures, either one
 * dimension at a time or both together. BiclusteringTask copies its input matrix and expected
 * biclusters. Subclasses override Compute, ParseParameters and GetBiclusters. PostProcessingTask
 * then pairs found biclusters with expected ones through a Hungarian assignment, stores
 * per-bicluster Similarity and ACV, and appends summary features. GetFeatureValue reads those
 * features back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiClusteringCommon
{
    /// <summary>
    /// Marked serializable so that BinaryFormatter can write instances, for example inside a task.
    /// </summary>
    [Serializable()]
    public class Bicluster
    {
        public int? IdBicluster;

        /// <summary>
        /// Row indices into the data matrix. The private setter means only constructors replace the
        /// list, but callers can still change its contents.
        /// </summary>
        public List<int> cluster1 { get; private set; }
        public List<int> cluster2 { get; private set; }

        /// <summary>
        /// Filled by PostProcessingTask: ACV is the average correlation value of the submatrix, and
        /// Similarity is the score against the expected bicluster matched to this one. Both stay
        /// null until then.
        /// </summary>
        public double? ACV;
        public double? Similarity;

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="Copy"></param>
        public Bicluster(Bicluster Copy)
        {
            // Gives the copy new lists, so later changes to one bicluster's indices do not affect
            // the other.
            IdBicluster = Copy.IdBicluster;
            cluster1 = new List<int>();
            cluster2 = new List<int>();

            Copy.cluster1.ForEach(item =>
            {
                cluster1.Add(item);
            });

            Copy.cluster2.ForEach(item =>
            {
                cluster2.Add(item);
            });

            ACV = Copy.ACV;
            Similarity = Copy.Similarity;
        }

        /// <summary>
        /// The AVC parameter is what gets stored in ACV. Passing null for either array throws on
        /// the Length check.
        /// </summary>
        public Bicluster(int? IdBicluster, int []cluster1,int []cluster2,double? AVC = null, double? Similarity = null)
        {
            this.IdBicluster = IdBicluster;
            this.cluster1 = new List<int>();
            this.cluster2 = new List<int>();

            // Two empty arrays give an empty bicluster. If exactly one array is empty, an
            // ArgumentException is thrown, so a bicluster never has indices in just one dimension.
            if (cluster1.Length > 0 || cluster2.Length > 0)
            {
                if (cluster1.Length == 0 || cluster2.Length == 0)
                {
                    throw new ArgumentException("Invalid clusters.");
                }

                this.cluster1.AddRange(cluster1);
                this.cluster2.AddRange(cluster2);
            }

            this.Similarity = Similarity;
            this.ACV = AVC;
        }

        /// <summary>
        /// Builds a rectangular block from start indices and lengths. For example, X=2, Y=5,
        /// len1=2, len2=3 gives cluster1 {2,3} and cluster2 {5,6,7}. If either length is zero or
        /// less, both lists stay empty. IdBicluster, ACV and Similarity stay null.
        /// </summary>
        public Bicluster(int X, int Y, int len1, int len2)
        {
            this.cluster1 = new List<int>();
            this.cluster2 = new List<int>();

            for (int X1 = X; X1 < X + len1; X1++)
            {
                for (int Y1 = Y; Y1 < Y + len2; Y1++)
                {
                    // The inner loop visits the same X1 len2 times and the outer loop repeats
                    // every Y1, so these Contains checks keep each index in the list only once.
                    if (!this.cluster1.Contains(X1))
                        this.cluster1.Add(X1);

                    if (!this.cluster2.Contains(Y1))
                        this.cluster2.Add(Y1);
                }
            }
        }

        /// <summary>
        /// A Jaccard index above zero means at least one shared index. Overlap therefore needs a
        /// shared row and a shared column; sharing only rows is not enough.
        /// </summary>
        public bool CheckOverlapping(Bicluster CompareTo)
        {
            bool retVal = false;

            if (JaccardIndex(CompareTo.cluster1.ToArray(),
                             this.cluster1.ToArray()) > 0 &&
                JaccardIndex(CompareTo.cluster2.ToArray(),
                             this.cluster2.ToArray()) > 0)
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Original implementation of Bicluster comparison — Levenstein distance
        /// </summary>
        /// <param name="CompareTo"></param>
        /// <returns></returns>
        public double Compare(Bicluster CompareTo, SimilarityMethods type)
        {
            // The two biclusters' list orders only matter for LevenshteinDistance; every Jaccard
            // case compares them as sets.
            switch (type)
            {
                case SimilarityMethods.LevenshteinDistance:
                    // Averages two integer edit distances, so a larger value means the biclusters
                    // are less alike. Distances of 1 and 2 give 1.5. Every other case returns a
                    // similarity in [0,1].
                    return (LevenshteinDistance(CompareTo.cluster1.ToArray(),
                                                this.cluster1.ToArray()) +
                            LevenshteinDistance(CompareTo.cluster2.ToArray(),
                                                this.cluster2.ToArray())) / 2.0;
                case SimilarityMethods.JaccardIndex:
                    return (JaccardIndex(CompareTo.cluster1.ToArray(),
                                                this.cluster1.ToArray()) +
                           JaccardIndex(CompareTo.cluster2.ToArray(),
                                                this.cluster2.ToArray())) / 2;
                // Each dimension's Jaccard index is weighted by how many indices both biclusters
                // have in that dimension. Sizes 3+3 with Jaccard 0.5 and sizes 2+2 with Jaccard 1
                // give (6·0.5 + 4·1)/10 = 0.7. If all four lists are empty, the result is 0
                // instead of dividing by zero.
                case SimilarityMethods.JaccardWeighted:
                    if ((CompareTo.cluster1.Count +
                         CompareTo.cluster2.Count +
                         this.cluster1.Count +
                         this.cluster2.Count) > 0)
                    {
                        return (((CompareTo.cluster1.Count + this.cluster1.Count) *
                                   JaccardIndex(CompareTo.cluster1.ToArray(),
                                                this.cluster1.ToArray())) +
                            ((CompareTo.cluster2.Count + this.cluster2.Count) *
                                   JaccardIndex(CompareTo.cluster2.ToArray(),
                                                this.cluster2.ToArray()))) /
                            (CompareTo.cluster1.Count +
                             CompareTo.cluster2.Count +
                             this.cluster1.Count +
                             this.cluster2.Count);
                    }
                    else
                        return 0;
                // Both dimensions are put into one set of labels. The H and W prefixes keep column
                // 4 and row 4 apart, so the score counts shared cells of the label union rather
                // than averaging two per-dimension scores.
                case SimilarityMethods.BothAsOne:
                    List<string> thisLabels = new List<string>();
                    List<string> otherLabels = new List<string>();

                    foreach (int item in this.cluster2)
                    {
                        thisLabels.Add(String.Format("H{0}", item));
                    }
                    foreach (int item in this.cluster1)
                    {
                        thisLabels.Add(String.Format("W{0}", item));
                    }
                    foreach (int item in CompareTo.cluster2)
                    {
                        otherLabels.Add(String.Format("H{0}", item));
                    }
                    foreach (int item in CompareTo.cluster1)
                    {
                        otherLabels.Add(String.Format("W{0}", item));
                    }
                    return JaccardIndex(thisLabels.ToArray(), otherLabels.ToArray());
                default:
                    return (JaccardIndex(CompareTo.cluster1.ToArray(),
                                                this.cluster1.ToArray()) +
                           JaccardIndex(CompareTo.cluster2.ToArray(),
                                                this.cluster2.ToArray())) / 2;
            }
            
        }
        /// <summary>
        /// Original implementation of Bicluster comparison — Levenstein distance
        /// </summary>
        /// <param name="CompareTo"></param>
        /// <returns></returns>
        public double CompareFirst(Bicluster CompareTo, int type)
        {
            // type is compared against the enum values cast to int. Any value other than
            // LevenshteinDistance falls back to the Jaccard index of the row lists.
            switch(type)
            {
                case (int)SimilarityMethods.LevenshteinDistance:
                    return LevenshteinDistance(CompareTo.cluster1.ToArray(),
                                            this.cluster1.ToArray());
                case (int)SimilarityMethods.JaccardIndex:
                    return JaccardIndex(CompareTo.cluster1.ToArray(),
                                            this.cluster1.ToArray());
                default:
                    return JaccardIndex(CompareTo.cluster1.ToArray(),
                                            this.cluster1.ToArray());
            }

        }
        /// <summary>
        /// Original implementation of Bicluster comparison — Levenstein distance
        /// </summary>
        /// <param name="CompareTo"></param>
        /// <returns></returns>
        public double CompareSecond(Bicluster CompareTo,int type)
        {
            // Same as CompareFirst, but on the column lists.
            switch (type)
            {
                case (int)SimilarityMethods.LevenshteinDistance:
                    return LevenshteinDistance(CompareTo.cluster2.ToArray(),
                                      this.cluster2.ToArray());
                case (int)SimilarityMethods.JaccardIndex:
                    return JaccardIndex(CompareTo.cluster2.ToArray(),
                                       this.cluster2.ToArray());
                default:
                    return JaccardIndex(CompareTo.cluster2.ToArray(),
                                       this.cluster2.ToArray());
            }

        }

        /// <summary>
        /// Jaccard Index
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public double JaccardIndex(string[] s, string[] t)
        {
            double d = 0;

            // Lists stand in for sets. Every element of s goes into the union, even repeated ones,
            // and each element of t counts as shared if it is already there.
            List<string> UnionSet = new List<string>();
            List<string> Intersection = new List<string>();

            foreach (string item in s)
            {
                UnionSet.Add(item); 
            }
            foreach (string item in t)
            {
                if(UnionSet.Contains(item))
                {
                    Intersection.Add(item); 
                }
                else
                    UnionSet.Add(item);
            }

            // For s={a,b,c} and t={b,c,d}, the union is {a,b,c,d} and the intersection is {b,c},
            // giving 0.5. If both inputs are empty, 0/0 gives NaN, which the next check turns into
            // 0.
            d = (((double)Intersection.Count) / ((double)UnionSet.Count));

            if (Double.IsNaN(d))
                d = 0;

            return d;
        }
        /// <summary>
        /// Jaccard Index
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public double JaccardIndex(int[] s, int[] t)
        {
            double d = 0;

            // Same steps as the string version, working on index arrays.
            List<int> UnionSet = new List<int>();
            List<int> Intersection = new List<int>();

            foreach (int item in s)
            {
                UnionSet.Add(item);
            }
            foreach (int item in t)
            {
                if (UnionSet.Contains(item))
                {
                    Intersection.Add(item);
                }
                else
                    UnionSet.Add(item);
            }

            // For s={1,2,3} and t={2,3,4}: 2 shared out of 4 distinct gives 0.5. Two empty arrays
            // give NaN, which becomes 0 below.
            d = (((double)Intersection.Count) / ((double)UnionSet.Count));

            if (Double.IsNaN(d))
                d = 0;

            return d;
        }
        /// <summary>
        /// Jaccard Index
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public double JaccardIndex(int[] s, int[] t,int[] r)
        {
            // A three-way index: the count of elements common to s, t and r, divided by the size
            // of their combined union.
            List<int> UnionSet = new List<int>();
            List<int> Intersection = new List<int>();
            List<int> Intersection2 = new List<int>();

            foreach (int item in s)
            {
                UnionSet.Add(item);
            }
            foreach (int item in t)
            {
                if (UnionSet.Contains(item))
                {
                    Intersection.Add(item);
                }
                else
                    UnionSet.Add(item);
            }
            // An element of r counts only if it was already shared by s and t. Elements not yet in
            // the union are added so that they enlarge the denominator.
            foreach (int item in r)
            {
                if (Intersection.Contains(item))
                {
                    Intersection2.Add(item);
                }
                else if (!UnionSet.Contains(item))
                    UnionSet.Add(item);
            }

            // For s={1,2}, t={2,3} and r={2,4}, the union is {1,2,3,4} and only 2 is in all three,
            // giving 0.25. An empty union gives NaN, which becomes 0.
            double d = (((double)Intersection2.Count) / ((double)UnionSet.Count));

            if (Double.IsNaN(d))
                d = 0;

            return d;
        }
        /// <summary>
        /// Levenshtein distance
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private int LevenshteinDistance(int[] s, int[] t)
        {
            // degenerate cases
            int n = s.Length;
            int m = t.Length;
            // The table has one extra row and column for the empty prefix. d[i,j] is the edit
            // distance between the first i elements of s and the first j elements of t.
            int[,] d = new int[n + 1, m + 1];

            // If one side is empty, the distance is the length of the other, because every element
            // must be inserted.
            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            // initialize the top and right of the table to 0, 1, 2, ...
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            // Row 0 and column 0 hold the cost of building from nothing: d[i,0]=i and d[0,j]=j.
            // The loops have empty bodies because the assignment sits in the increment clause.
            for (int j = 0; j <= m; d[0, j] = j++) ;

            // Order matters here. For example, [1,2,3] against [1,3] gives 1 (one deletion), while
            // [1,2] against [2,1] gives 2.
            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    // if the i-1'th element of S is the same as the j-1'th element of T, the cost (k) is 0; otherwise k=1
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    // the value of d(i,j) is the minimum of the three adjacent cells (i-1,j)+1, (i,j-1)+1, (i-1,j-1)+k
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            // d[n,m] now contains a full table of positional distance
            // matrix that describes the similarity between s and t
            return d[n, m];
        }
    }


    /// <summary>
    /// A plain holder of two positions and two sizes with no behaviour of its own.
    /// </summary>
    public class BiclusterCandidate
    {
        public int X;
        public int Y;
        public int dim1;
        public int dim2;

    }

    /// <summary>
    /// Serializable so that BinaryFormatter can write a whole task along with its biclusters and
    /// features.
    /// </summary>
    [Serializable()]
    public class BiclusteringTask
    {
        public Methods Method { get; protected set; }
        public Matrix DataMatrix { get; private set; }
        /// <summary>
        /// Returns 0 when the matrix has no ID.
        /// </summary>
        public int DataMatrixID 
        { 
            get
            {
                if(DataMatrix.ID.HasValue)
                    return DataMatrix.ID.Value;
                else
                    return 0;
            } 
        }
        public int? IdResult { get; set; }

        public List<Bicluster> FoundedBiclusters { get; protected set; }
        public List<Bicluster> ExpectedBiclusters { get; protected set; }

        public List<FeatureResult> Features { get; set; }

        public int ExpectedBiClusterCount { get; protected set; }

        public BiclusteringTask(Matrix DataMatrix,  Methods Method, int? IdResult = null)
        {
            // The task keeps its own Matrix built from the argument through Matrix's copy
            // constructor.
            this.DataMatrix = new Matrix(DataMatrix);
            this.Method = Method;
            this.FoundedBiclusters = new List<Bicluster>();
          
            this.ExpectedBiclusters = new List<Bicluster>();
            Features = new List<FeatureResult>();
            this.IdResult = IdResult;

            // This reads the argument's ExpectedBiclusters, because the parameter hides the
            // property of the same name. Each bicluster is wrapped in a new Bicluster.
            DataMatrix.ExpectedBiclusters.ForEach(item =>
            {
                ExpectedBiclusters.Add(new Bicluster(item));
            });
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="Copy"></param>
        public BiclusteringTask(BiclusteringTask Copy)
            : this(Copy.DataMatrix,Copy.Method,Copy.IdResult)
        {

            Copy.FoundedBiclusters.ForEach(item =>
            {
                FoundedBiclusters.Add(new Bicluster(item));
            });
            // The chained constructor has already filled this list from the matrix's expected
            // biclusters. Clearing it first lets the copy take the source task's own list, which
            // may have changed since then, without ending up with two of each entry.
            ExpectedBiclusters.Clear();
            Copy.ExpectedBiclusters.ForEach(item =>
            {
                ExpectedBiclusters.Add(new Bicluster(item));
            });
            Copy.Features.ForEach(item =>
            {
                Features.Add(new FeatureResult(item));
            });

        }

        /// <summary>
        /// Rows are genes and columns are samples. For every ordered pair of rows, including a row
        /// with itself, this adds the absolute Pearson correlation; it then does the same for
        /// column pairs and returns the larger of the two averages.
        /// </summary>
        public double AverageCorrelationValue(double[,] Amatrix)
        {
            int numberOfGenes = Amatrix.GetLength(0);
            int numberOfSamples = Amatrix.GetLength(1);
            double ACV_genes = 0;
            double ACV_samples = 0;

            System.Collections.Generic.List<double> G_deltaEI = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<double> G_deltaEJ = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<double> D_deltaEI = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<double> D_deltaEJ = new System.Collections.Generic.List<double>();

            for (int K = 0; K < numberOfGenes; K++)
            {
                for (int I = 0; I < numberOfGenes; I++)
                {

                    G_deltaEI.Clear();
                    G_deltaEJ.Clear();

                    for (int J = 0; J < numberOfSamples; J++)
                    {
                        G_deltaEI.Add(Amatrix[K, J]);
                        G_deltaEJ.Add(Amatrix[I, J]);

                    }

                    double AvgI = G_deltaEI.Average();
                    double AvgJ = G_deltaEJ.Average();
                    double TPsum = 0;
                    double LPsum = 0;
                    double RPsum = 0;

                    for (int J = 0; J < numberOfSamples; J++)
                    {
                        TPsum += (G_deltaEI[J] - AvgI) * (G_deltaEJ[J] - AvgJ);
                        LPsum += Math.Pow((G_deltaEI[J] - AvgI), 2);
                        RPsum += Math.Pow((G_deltaEJ[J] - AvgJ), 2);
                    }

                    // If either vector is constant, its variance is zero and the correlation is
                    // undefined. That pair counts as fully correlated (1) instead of dividing by
                    // zero.
                    if (LPsum != 0 && RPsum != 0)
                    {
                        ACV_genes += Math.Abs(TPsum / (Math.Sqrt(LPsum) * Math.Sqrt(RPsum)));
                    }
                    else
                        ACV_genes += 1;
                }
            }

            // The n diagonal pairs (a row with itself) each add 1, so n is subtracted. The rest is
            // divided by the n²−n ordered off-diagonal pairs. For the 2×2 matrix [[1,2],[2,4]],
            // the rows give 4−2=2 and 2/2=1.
            ACV_genes -= numberOfGenes;
            // With a single row the divisor is 0, so under double arithmetic this half becomes NaN
            // or infinite.
            ACV_genes /= (numberOfGenes * numberOfGenes - numberOfGenes);

            for (int K = 0; K < numberOfSamples; K++)
            {
                for (int I = 0; I < numberOfSamples; I++)
                {

                    D_deltaEI.Clear();
                    D_deltaEJ.Clear();

                    for (int J = 0; J < numberOfGenes; J++)
                    {
                        D_deltaEI.Add(Amatrix[J, K]);
                        D_deltaEJ.Add(Amatrix[J, I]);

                    }

                    double AvgI = D_deltaEI.Average();
                    double AvgJ = D_deltaEJ.Average();
                    double TPsum = 0;
                    double LPsum = 0;
                    double RPsum = 0;

                    for (int J = 0; J < numberOfGenes; J++)
                    {
                        TPsum += (D_deltaEI[J] - AvgI) * (D_deltaEJ[J] - AvgJ);
                        LPsum += Math.Pow((D_deltaEI[J] - AvgI), 2);
                        RPsum += Math.Pow((D_deltaEJ[J] - AvgJ), 2);
                    }

                    if (LPsum != 0 && RPsum != 0)
                    {
                        ACV_samples += Math.Abs(TPsum / (Math.Sqrt(LPsum) * Math.Sqrt(RPsum)));
                    }
                    else
                        ACV_samples += 1;
                }
            }

            ACV_samples -= numberOfSamples;
            ACV_samples /= (numberOfSamples * numberOfSamples - numberOfSamples);

            // Because comparisons with NaN are false, a NaN on the gene side makes this return the
            // sample value.
            if (ACV_genes > ACV_samples)
                return ACV_genes;
            else
                return ACV_samples;
        }

        /// <summary>
        /// Gathers the submatrix picked out by the bicluster, with clusterW as rows and clusterH as
        /// columns of DataMatrix.Vmatrix, and scores it with the overload above.
        /// </summary>
        public double AverageCorrelationValue(int [] clusterW, int []clusterH)
        {
            double [,]Amartix = new double[clusterW.Length, clusterH.Length];

            for (int j = 0; j < clusterH.Length; j++)
            {
                for (int i = 0; i < clusterW.Length; i++)
                {
                    // Cell [i,j] of the submatrix is taken from row clusterW[i] and column
                    // clusterH[j] of the full matrix.
                    Amartix[i, j] = DataMatrix.Vmatrix[clusterW[i], clusterH[j]];
                }
            }

            return AverageCorrelationValue(Amartix);
        }

        public void AddFeature(FetureType fetureType,double Fvalue,int index)
        {
            // IndexNbr is set after construction. GetFeatureValue uses it to choose among several
            // features of the same type.
            Features.Add(new FeatureResult(fetureType, Fvalue){IndexNbr = index});
        }

        //Implmented in child class
        public virtual BiclusteringTask Compute(List<Tuple<MethodsParameters, object>> Params)
        {
            // The base task computes nothing and returns null.
            return null;
        }

        //Implmented in child class
        public virtual void ParseParameters(List<Tuple<MethodsParameters, object>> Params)
        {
        }

        //Overridden where the biclusters are extracted from the factors
        public virtual List<Bicluster> GetBiclusters()
        {
            // Returns the live list, not a copy, so callers that change it change the task.
            return FoundedBiclusters;
        }

        public void PostProcessingTask()
        {   
            // Matching is only done when expected biclusters exist. AverageSimilarity is added
            // only in that case, while AverageACV is always added.
            if(ExpectedBiclusters.Count > 0)
            {
                // Rows are expected biclusters, columns are found biclusters, and each cell is the
                // average of the row and column Jaccard indices, in [0,1].
                double [,]costMatrix = BiClusteringUtils.GetCostMatrixForBiclusters(ExpectedBiclusters,FoundedBiclusters, BiclusterCompareMode.Both,SimilarityMethods.JaccardIndex);
                HungarianAlgorithm.ClassicalHungarian hungarian = new HungarianAlgorithm.ClassicalHungarian();

                // The costs are set up for maximisation, because higher Jaccard values mean better
                // matches.
                hungarian.SetCostMatrix(costMatrix, MAPCommon.Function.Max);
                double? AverageSimilarity = hungarian.RunMunkres();

                for (int i = 0; i < ExpectedBiclusters.Count; i++)
                {
                    for (int j = 0; j < FoundedBiclusters.Count; j++)
                    {
                        // A 1 in M marks an assigned pair. The found bicluster in that column gets
                        // the raw score from C_orig, and only the first assignment in each row is
                        // used.
                        if(hungarian.M[i,j] == 1)
                        {
                            FoundedBiclusters[j].Similarity = hungarian.C_orig[i, j];
                            break;
                        }
                    }
                    
                }

                // A null result from RunMunkres is stored as NaN, so the feature is always added
                // in this branch.
                Features.Add(new FeatureResult(FetureType.AverageSimilarity, AverageSimilarity ?? double.NaN));
            }

            if(FoundedBiclusters.Count > 0)
            {
                FoundedBiclusters.ForEach(item =>
                {
                    // ACV needs indices in both dimensions. An empty bicluster gets null, which
                    // the average below leaves out.
                    if (item.cluster1.Count > 0 && item.cluster2.Count > 0)
                        item.ACV = AverageCorrelationValue(item.cluster1.ToArray(), item.cluster2.ToArray());
                    else
                        item.ACV = null;
                });
            }

            // Over the biclusters that have an ACV; NaN (stored as NULL) when none has one
            double AverageACV = FoundedBiclusters.Average(s => s.ACV) ?? double.NaN;

            // Added with IndexNbr 0, after AverageSimilarity.
            this.Features.Add(new FeatureResult(FetureType.AverageACV, AverageACV));
        }


        public double GetFeatureValue(FetureType fetureType)
        {
            // Among features of this type, the one with the highest IndexNbr wins. OrderBy is
            // stable, so when IndexNbr values are equal the one added last wins. If no feature of
            // this type exists, Last throws InvalidOperationException.
            return ((Features.FindAll(q => q.type == fetureType)).OrderBy(s => s.IndexNbr)).Last().value;
        }
    }
}
