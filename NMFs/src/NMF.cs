/*
 * Factorises a data matrix V into factor matrices W and H with an iterative loop whose update
 * step, divergence measure and preprocessing come from subclasses, then reads biclusters out of
 * the factors. Compute drives a run: it applies parameters, shifts V to be non-negative, calls
 * PreProcessing, seeds W and H with random normalised values, then repeats UpdateStep until the
 * divergence stops changing, the step limit is reached, or the factor orderings stay the same for
 * ConectivityStepNumber steps in a row. GetBiclusters turns each factor k into W and H index sets
 * by thresholding column k of W and row k of H, then trims them while the average correlation
 * value improves. Mean squared residue helpers score either the rank-one parts of the
 * factorisation or a chosen submatrix of V.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BiClusteringCommon;
using ILNumerics;
using Common;
using System.Diagnostics;

namespace NMFs
{
    /// <summary>
    /// Non Negative Matrices Factorations
    /// </summary>
    [Serializable]
    public class NMF : BiclusteringTask
    {
        /// <summary>
        /// Signature of the progress callback held in SendInfo; Compute passes 1 after each step
        /// and a remaining-step figure at the end.
        /// </summary>
        public delegate void ReceiveProblemDelegate(int Value);

        /// <summary>
        /// Aktuelle Gesamtheit der zu faktorisienden Matrix
        /// </summary>
        public ILArray<double> Vmatrix { get; protected set; }

        /// <summary>
        /// Aktuelle Gesamtheit der Matrix W
        /// </summary>
        public ILArray<double> Wmatrix { get; protected set; }
        /// <summary>
        /// Factor matrix H; InitializateFirstValues indexes it as ExpectedBiClusterCount rows by n
        /// columns, so row k holds factor k's weights.
        /// </summary>
        public ILArray<double> Hmatrix { get; protected set; }

        /// <summary>
        /// Plain .NET copy of Wmatrix built lazily by GetWBicluster; null means it must be rebuilt,
        /// which InitializateFirstValues and AddWmatrix force.
        /// </summary>
        private double[,] _Wmatrix;
        /// <summary>
        /// Same lazy copy for Hmatrix, used by GetHBicluster and reset by InitializateFirstValues
        /// and AddHmatrix.
        /// </summary>
        private double[,] _Hmatrix;

        /// <summary>
        /// Upper triangle of an n by n table with 1 where two H columns share the same dominant
        /// factor; rebuilt by ConnectivityMatrix and compared against old_cc.
        /// </summary>
        protected int[,] new_cc;
        /// <summary>
        /// Table from the previous ConnectivityMatrix call; all zero after InitializateFirstValues.
        /// </summary>
        protected int[,] old_cc;

        /// <summary>
        /// Number of consecutive stable steps after which Compute stops early.
        /// </summary>
        protected int ConectivityStepNumber = 40;
        /// <summary>
        /// Consecutive steps in which the factor orderings did not change; any change resets it to
        /// zero.
        /// </summary>
        protected int count;
        /// <summary>
        /// Optional progress callback; Compute checks it for null before each call.
        /// </summary>
        public ReceiveProblemDelegate SendInfo;

        /// <summary>
        /// Index permutations from the previous CheckBiClusters call; they start empty.
        /// </summary>
        private ILArray<int> WBiClusters = new int[] { };
        private ILArray<int> HBiClusters = new int[] { };

        /// <summary>
        /// Upper bound on iterations in Compute; settable through ParseParameters.
        /// </summary>
        public int MaxNumberOfSteps { get; protected set; } = 1000;
        /// <summary>
        /// Default 0.5, overwritten by the Theta parameter in ParseParameters.
        /// </summary>
        protected double theta = 0.5;

        /// <summary>
        /// p is the size of W's row side and n the size of H's column side; the constructor takes
        /// them from dim1 and dim2 of the input.
        /// </summary>
        public int p { get; private set; }
        public int n { get; private set; }

        /// <summary>
        /// When true, Compute also counts unchanged connectivity tables toward the early stop.
        /// </summary>
        bool UseConnectivity = false;

        /// <summary>
        /// Cutoff rule used by GetBiclusters; set from the ExtractionMethod parameter, otherwise it
        /// holds the enum's default value.
        /// </summary>
        ExtractingMethod ExMethod;

        /// <summary>
        /// Erstellt ein neues NMF Objekt
        /// </summary>
        /// <param name="MatrixData">Matrixdaten der Eingabe</param>
        /// <param name="Method">Verwendete Methode</param>
        public NMF(Matrix MatrixData, Methods Method)
            : base(MatrixData, Method)
        {
            // The input is transposed once here; AddVMatrix stores its argument without
            // transposing.
            Vmatrix = MatrixData.Vmatrix;
            Vmatrix = Vmatrix.T;
            p = MatrixData.dim1;
            n = MatrixData.dim2;
        }

        /// <summary>
        /// Gibt den aktuellen Divergenzwert zurück
        /// </summary>
        protected virtual double DivernegceValue()
        {
            // The base value is constant 0, so without an override the first step's change from
            // lastDiv (also 0) is below the tolerance and Compute stops after one step.
            return 0;
        }

        /// <summary>
        /// initialisiert die Matrizen vor der Berechnung
        /// </summary>
        protected void InitializateFirstValues()
        {
            // Fresh connectivity tables and a zero stable-step count for every run.
            new_cc = new int[n, n];
            old_cc = new int[n, n];
            count = 0;

            // Unseeded generator, so each run starts from different factors and results can differ
            // between runs.
            Random r = new Random();
            // Despite its name this holds one sum per column k of W, taken over all p rows, used
            // to normalise that column.
            double[] a_row_sum = new double[ExpectedBiClusterCount];
            Wmatrix = new double[p, ExpectedBiClusterCount];
            Wmatrix = Wmatrix.T;
            _Wmatrix = null;
            for (int i = 0; i < p; i++)
            {
                for (int k = 0; k < ExpectedBiClusterCount; k++)
                {
                    Wmatrix[i, k] = r.NextDouble();
                    a_row_sum[k] += Wmatrix.GetValue(i, k);
                }
            }
            // Each column of W is scaled to sum to 1; for example draws 0.2 and 0.6 in a column
            // (sum 0.8) become 0.25 and 0.75.
            for (int i = 0; i < p; i++)
            {
                for (int k = 0; k < ExpectedBiClusterCount; k++)
                {
                    Wmatrix[i, k] /= a_row_sum[k];
                }
            }
            // Reset so the H pass accumulates one sum per row k of H over its n columns.
            a_row_sum = new double[ExpectedBiClusterCount];
            Hmatrix = new double[ExpectedBiClusterCount, n];
            Hmatrix = Hmatrix.T;
            _Hmatrix = null;
            for (int k = 0; k < ExpectedBiClusterCount; k++)
            {
                for (int j = 0; j < n; j++)
                {
                    Hmatrix[k, j] = r.NextDouble();
                    a_row_sum[k] += Hmatrix.GetValue(k, j);
                }
            }

            // Each row of H is scaled to sum to 1, so every factor's H weights start as a
            // distribution over the n columns.
            for (int k = 0; k < ExpectedBiClusterCount; k++)
            {
                for (int j = 0; j < n; j++)
                {
                    Hmatrix[k, j] /= a_row_sum[k];
                }
            }
        }

        /// <summary>
        /// Berechnet einen weiteren Optimierungsschritt
        /// </summary>
        protected virtual void UpdateStep()
        {

        }

        /// <summary>
        /// PreProcessing i.e. the data, this depends on the used method
        /// </summary>
        protected virtual void PreProcessing()
        {

        }


        protected void CheckNonNegativity()
        {
            var minValue = Vmatrix.Min();
            // Only negative data is shifted: subtracting the minimum lifts every entry by the same
            // amount so the smallest becomes 0, e.g. a minimum of -3 adds 3 to all entries.
            if (minValue < 0)
            {
                Vmatrix = Vmatrix - minValue;
            }
        }

        /// <summary>
        /// Gibt die Informationen der Bicluster zurück
        /// </summary>
        public override List<Bicluster> GetBiclusters()
        {
            List<Bicluster> ret = new List<Bicluster>();
            List<string> stat = new List<string>();
            DateTime start = DateTime.UtcNow;

            // One bicluster per factor k, in factor order.
            for (int i = 0; i < ExpectedBiClusterCount; i++)
            {
                // Index sets along H's n side and W's p side, each sorted by descending weight and
                // capped only by the dimension size.
                int[] rowBicluster = GetHBicluster(i, ExMethod, null, n);
                int[] colBicluster = GetWBicluster(i, ExMethod, null, p);

                // If any factor yields an empty index set, the whole result is an empty list,
                // discarding biclusters already built for earlier factors.
                if (colBicluster.Length == 0 || rowBicluster.Length == 0)
                {
                    return new List<Bicluster>();
                }

                // W indices go in the column slot and H indices in the row slot.
                Bicluster b = new Bicluster(null, colBicluster, rowBicluster, AverageCorrelationValue(colBicluster, rowBicluster), null);

                // Trimming runs only when the average correlation value is below 1.
                if (b.ACV < 1)
                {
                    bool runned = true;
                    // Greedy trimming: each pass asks for one fewer W index, which drops the
                    // lowest-weight one because GetWBicluster sorts descending, and it goes on
                    // while more than 10 indices remain and the score strictly improves. Example:
                    // 14 indices scoring 0.6, 13 scoring 0.7, 12 scoring 0.65 keeps the 13-index
                    // set and stops.
                    while (colBicluster.Length > 10 && runned)
                    {
                        colBicluster = GetWBicluster(i, ExMethod, null, colBicluster.Length - 1);

                        Bicluster newb = new Bicluster(null, colBicluster, rowBicluster, AverageCorrelationValue(colBicluster, rowBicluster), null);

                        if (newb.ACV > b.ACV)
                            b = newb;
                        else
                            runned = false;
                    }

                    // The loop's last request may have been rejected, so the column set is taken
                    // back from the best bicluster b before the rows are trimmed.
                    colBicluster = b.cluster1.ToArray();

                    runned = true;
                    // Same trimming for the H indices, with the W set fixed at its best.
                    while (rowBicluster.Length > 10 && runned)
                    {
                        rowBicluster = GetHBicluster(i, ExMethod, null, rowBicluster.Length - 1);

                        Bicluster newb = new Bicluster(null, colBicluster, rowBicluster, AverageCorrelationValue(colBicluster, rowBicluster), null);
                        if (newb.ACV > b.ACV)
                            b = newb;
                        else
                            runned = false;
                    }
                }
                ret.Add(b);
            }

            DateTime end = DateTime.UtcNow;
            stat.Add(String.Format("{0};;;;;", end-start));

            return ret;
        }

        /// <summary>
        /// Berechnet die Mean squared residue einer Matrix
        /// </summary>
        /// <param name="Amatrix">originale Matrix</param>
        public double MeanSquaredResidue(double[,] Amatrix)
        {
            // Each entry minus its row mean and column mean plus the overall mean, squared and
            // averaged over all r*c entries. For [[1,2],[3,4]] the row means are 1.5 and 3.5, the
            // column means 2 and 3, the overall mean 2.5, so every residue is 0 and the result is
            // 0.
            double AH = 0;
            int r = Amatrix.GetLength(0);
            int c = Amatrix.GetLength(1);
            double[] ri_mean = new double[r];
            double[] rj_mean = new double[c];
            double ij_mean = 0;
            for (int i = 0; i < r; i++)
            {
                ri_mean[i] = 0;
                for (int j = 0; j < c; j++)
                {
                    ri_mean[i] += Amatrix[i, j];
                    rj_mean[j] += Amatrix[i, j];
                    ij_mean += Amatrix[i, j];
                }
                ri_mean[i] /= c;
            }
            // For an empty matrix these divisions are 0/0 and the result is NaN.
            ij_mean /= r * c;
            for (int j = 0; j < c; j++)
            {
                rj_mean[j] /= r;
            }
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                {
                    AH += Math.Pow((Amatrix[i, j] - ri_mean[i] - rj_mean[j] + ij_mean), 2);
                }
            }

            AH /= r * c;

            return AH;
        }

        /// <summary>
        /// Berechnet die Mean squared residue
        /// </summary>
        /// <returns></returns>
        public double MeanSquaredResidue()
        {
            Logger.Log("Computing MSR", LogTypes.Info, "Log.txt");
            double res = 0;
            // Each factor b contributes the rank-one p by n matrix W[:,b]·H[b,:]; the result is
            // the mean of their residues, and a bicluster count of 0 gives NaN.
            for (int b = 0; b < ExpectedBiClusterCount; b++)
            {
                double[,] result = new double[p, n];

                for (int i = 0; i < p; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        result[i, j] = Wmatrix[i, b].GetValue() * Hmatrix[b, j].GetValue();
                    }
                }

                res += MeanSquaredResidue(result);
            }
            return res / ExpectedBiClusterCount;
        }

        /// <summary>
        /// Scores the submatrix of V picked by the two index sets: rows follow clusterH, columns
        /// clusterW, and each entry is read as V[clusterW[j], clusterH[i]], so V's first index is
        /// on W's side. Compute sets Vmatrix to null when it finishes, so V must be supplied again,
        /// for instance via AddVMatrix, before this is used.
        /// </summary>
        public double MeanSquaredResidue(int[] clusterW, int[] clusterH)
        {
            double[,] result = new double[clusterH.Length, clusterW.Length];
            for (int i = 0; i < clusterH.Length; i++)
                for (int j = 0; j < clusterW.Length; j++)
                    result[i, j] = Vmatrix.GetValue(clusterW[j], clusterH[i]);

            return MeanSquaredResidue(result);
        }



        /// <summary>
        /// Parset den einkommenden Parameterstring
        /// </summary>
        /// <param name="Params"></param>
        public override void ParseParameters(List<Tuple<MethodsParameters, object>> Params)
        {
            // Parameters absent from the switch are ignored, a repeated parameter keeps its last
            // value, and Convert.ToInt32 throws for values it cannot convert.
            foreach (var Parameter in Params)
            {
                switch (Parameter.Item1)
                {
                    case MethodsParameters.MaxMunberOfSteps: MaxNumberOfSteps = Convert.ToInt32(Parameter.Item2); break;
                    case MethodsParameters.NumberOfBiClusters: ExpectedBiClusterCount = Convert.ToInt32(Parameter.Item2); break;
                    // The integer is cast straight to ExtractingMethod; values without a case fall
                    // to the default branch, a cutoff of 0.
                    case MethodsParameters.ExtractionMethod: ExMethod = (ExtractingMethod)Convert.ToInt32(Parameter.Item2); break;
                    case MethodsParameters.Theta: theta = Utils.ParseDouble(Parameter.Item2.ToString()); break;
                }
            }
        }

        /// <summary>
        /// Berechnet die NMF
        /// </summary>
        /// <param name="Params"></param>
        /// <returns></returns>
        public BiclusteringTask Compute(List<Tuple<MethodsParameters, object>> Params = null)
        {
            // Any exception during the run is logged and turned into a null return, so callers
            // must check for null.
            try
            {
                if (Params != null)
                {
                    ParseParameters(Params);
                }
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // V is made non-negative before PreProcessing sees it, and the factors are seeded
                // only afterwards, because InitializateFirstValues uses ExpectedBiClusterCount as
                // ParseParameters may have set it.
                CheckNonNegativity();

                PreProcessing();


                InitializateFirstValues();

                // lastDiv starts at 0, so the first step's divergence is compared against 0.
                double usedDiv = 0;
                double lastDiv = 0;
                int step = 0;
                // Post-increment: step runs from 1 to MaxNumberOfSteps inside the loop and is
                // MaxNumberOfSteps + 1 if the loop ends on its condition.
                while (step++ < MaxNumberOfSteps)
                {
                    UpdateStep();
                    usedDiv = DivernegceValue();

                    if (SendInfo != null)
                        SendInfo(1);

                    // One divergence feature per step, numbered by step.
                    Features.Add(new FeatureResult(FetureType.Divergence, usedDiv) { IdResult = null, IndexNbr = step });
                    Logger.Log(String.Format("Method: {0}, Step: {1}, Divergence Value: {2}. Count {3}", Method, step, usedDiv, count), LogTypes.Info, "Log.txt");

                    // Converged when the divergence changes by less than 1e-15 between consecutive
                    // steps.
                    if (Math.Abs(usedDiv - lastDiv) < 0.000000000000001)
                    {
                        break;
                    }

                    lastDiv = usedDiv;

                    // Once count reaches ConectivityStepNumber (40 by default) consecutive
                    // unchanged orderings, the loop stops.
                    if (CheckBiClusters())
                    {
                        count++;
                    }
                    else
                    {
                        count = 0;
                    }

                    if (count >= ConectivityStepNumber)
                        break;

                    // The connectivity check shares count with the ordering check, so in one step
                    // count can rise by 2 or be reset by either check.
                    if (UseConnectivity)
                    {
                        if (ConnectivityMatrix())
                        {
                            count++;
                        }
                        else
                        {
                            count = 0;
                        }

                        if (count >= ConectivityStepNumber)
                            break;
                    }
                }

                // Reports the remaining steps: a break at step 30 of 1000 sends 970, while running
                // out of steps sends -1 because step is one past the limit.
                if (SendInfo != null)
                    SendInfo(MaxNumberOfSteps - step);

                usedDiv = DivernegceValue();
                sw.Stop();
                Logger.Log(String.Format("Done calculations"), LogTypes.Info, "Log.txt");
                // V is dropped after the run; methods that read Vmatrix need it supplied again.
                Vmatrix = null;
                return this;
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Error in Compute. Message: {0}, Stack Trace: {1}", ex.Message, ex.StackTrace), LogTypes.Error, "Log.txt");
                return null;
            }
        }

        /// <summary>
        /// Exportiert die Bicluster, die in einem einkommenden Array liegen
        /// </summary>
        /// <param name="k">Index des Biclusterartigen</param>
        /// <param name="ExtractingType">Methode wie gelabelt werden soll</param>
        /// <param name="Threshold">Baseline</param>
        /// <param name="MaxBiclusterSize">Maximale größe eines Biclusterzeilen</param>
        public int[] GetWBicluster(int k, ExtractingMethod ExtractingType, double? Threshold, int MaxBiclusterSize)
        {
            List<int> ret = new List<int>();
            List<Tuple<int, double>> Vals = new List<Tuple<int, double>>();
            double Min = 0;
            // ":;" + k selects all rows of column k, factor k's W weights; the cutoff comes from
            // their maximum, mean or population standard deviation (divided by p).
            double Max = Wmatrix[":;" + k].Max();
            // An explicit Threshold overrides the method and is taken as a fraction of the column
            // maximum.
            if (Threshold == null)
            {
                double mean = Wmatrix[":;" + k].Average();
                double std = Math.Sqrt(ILMath.pow(Wmatrix[":;" + k] - mean, 2).Sum() / p);
                // Mean-based cutoffs are clamped at 0, and Quadrille keeps values at or above 75%
                // of the maximum. Example with Average for weights 0.1, 0.5, 0.4: the mean is
                // about 0.333, so indices 1 and 2 pass.
                switch (ExtractingType)
                {
                    case ExtractingMethod.Zero: Min = 0; break;
                    case ExtractingMethod.STD_1: Min = mean - std <= 0 ? 0 : mean - std; break;
                    case ExtractingMethod.STD_2: Min = mean - 2 * std <= 0 ? 0 : mean - 2 * std; break;
                    case ExtractingMethod.Average: Min = mean <= 0 ? 0 : mean; break;
                    case ExtractingMethod.Avg_plus_1_STD: Min = mean + std <= 0 ? 0 : mean + std; break;
                    case ExtractingMethod.Avg_plus_2_STD: Min = mean + 2 * std <= 0 ? 0 : mean + 2 * std; break;
                    case ExtractingMethod.Avg_plus_3_STD: Min = mean + 3 * std <= 0 ? 0 : mean + 3 * std; break;
                    case ExtractingMethod.Quadrille: Min = Max * 0.75; break;
                    default: Min = 0; break;
                }
            }
            else
                Min = Max * Threshold.Value;

            // The copy is built once and reused until InitializateFirstValues or AddWmatrix clears
            // it.
            if (_Wmatrix == null)
                _Wmatrix = ConvertArray(Wmatrix);

            for (int i = 0; i < p; i++)
            {
                // The comparison uses absolute values while the cutoff came from signed values;
                // for non-negative W they coincide.
                double val = Math.Abs(_Wmatrix[i, k]);
                if (val >= Min)
                {
                    Vals.Add(new Tuple<int, double>(i, val));
                }
            }

            // Descending by weight so the cap keeps the strongest indices; List.Sort is not
            // stable, so equal weights may come out in any order.
            Vals.Sort((m1, m2) => m2.Item2.CompareTo(m1.Item2));

            // Continuing the example, weights 0.5 at index 1 and 0.4 at index 2 give [1, 2], or
            // [1] with MaxBiclusterSize 1.
            for (int i = 0; i < Vals.Count && i < MaxBiclusterSize; i++)
                ret.Add(Vals[i].Item1);

            return ret.ToArray();
        }

        /// <summary>
        /// Exportiert die Bicluster, die in einem einkommenden Array liegen
        /// </summary>
        /// <param name="k">Index des Biclusterartigen</param>
        /// <param name="ExtractingType">Methode wie gelabelt werden soll</param>
        /// <param name="Threshold">Baseline</param>
        /// <param name="MaxBiclusterSize">Maximale größe eines Biclusterzeilen</param>
        public int[] GetHBicluster(int k, ExtractingMethod ExtractingType, double? Threshold, int MaxBiclusterSize)
        {
            List<int> ret = new List<int>();
            List<Tuple<int, double>> Vals = new List<Tuple<int, double>>();
            double Min = 0;
            // k + ";:" selects all columns of row k; from here on this mirrors GetWBicluster, with
            // the standard deviation divided by n and the cached _Hmatrix.
            double Max = Hmatrix[k + ";:"].Max();
            if (Threshold == null)
            {
                double mean = Hmatrix[k + ";:"].Average();
                double std = Math.Sqrt(ILMath.pow(Hmatrix[k + ";:"] - mean, 2).Sum() / n);
                switch (ExtractingType)
                {
                    case ExtractingMethod.Zero: Min = 0; break;
                    case ExtractingMethod.STD_1: Min = mean - std <= 0 ? 0 : mean - std; break;
                    case ExtractingMethod.STD_2: Min = mean - 2 * std <= 0 ? 0 : mean - 2 * std; break;
                    case ExtractingMethod.Average: Min = mean <= 0 ? 0 : mean; break;
                    case ExtractingMethod.Avg_plus_1_STD: Min = mean + std <= 0 ? 0 : mean + std; break;
                    case ExtractingMethod.Avg_plus_2_STD: Min = mean + 2 * std <= 0 ? 0 : mean + 2 * std; break;
                    case ExtractingMethod.Avg_plus_3_STD: Min = mean + 3 * std <= 0 ? 0 : mean + 3 * std; break;
                    case ExtractingMethod.Quadrille: Min = Max * 0.75; break;
                    default: Min = 0; break;
                }
            }
            else
                Min = Max * Threshold.Value;

            if (_Hmatrix == null)
                _Hmatrix = ConvertArray(Hmatrix);

            for (int i = 0; i < n; i++)
            {
                double val = Math.Abs(_Hmatrix[k, i]);
                if (val >= Min)
                {
                    Vals.Add(new Tuple<int, double>(i, val));
                }
            }

            Vals.Sort((m1, m2) => m2.Item2.CompareTo(m1.Item2));

            for (int i = 0; i < Vals.Count && i < MaxBiclusterSize; i++)
                ret.Add(Vals[i].Item1);

            return ret.ToArray();
        }

        /// <summary>
        /// Returns the factor with the largest H weight in column c; ties keep the lower factor
        /// index, and if no weight exceeds 0 the result is factor 0.
        /// </summary>
        private int maxRowH(int c)
        {
            int maxr;
            double max = 0;
            maxr = 0;
            for (int k = 0; k < ExpectedBiClusterCount; k++)
            {
                if (Hmatrix[k, c] > max)
                {
                    max = Hmatrix.GetValue(k, c);
                    maxr = k;
                }
            }

            return maxr;
        }

        /// <summary>
        /// Builds the upper triangle, diagonal included, of new_cc, compares it with old_cc and
        /// then copies it over, returning true only if nothing changed. The first call after
        /// InitializateFirstValues returns false for n &gt; 0, since the diagonal is 1 and old_cc
        /// is zero.
        /// </summary>
        protected bool ConnectivityMatrix()
        {
            bool res;
            for (int i = 0; i < n; i++)
            {

                // maxRowH is recomputed for every pair, so one call costs on the order of
                // n²·ExpectedBiClusterCount.
                int max1 = maxRowH(i);

                for (int k = i; k < n; k++)
                {
                    if (i == k)
                        new_cc[i, k] = 1;
                    else
                    {
                        int max2 = maxRowH(k);
                        if (max1 == max2)
                        {
                            new_cc[i, k] = 1;
                        }
                        else
                        {
                            new_cc[i, k] = 0;
                        }
                    }
                }
            }

            res = true;

            for (int i = 0; i < n; i++)
            {
                for (int j = i; j < n; j++)
                {
                    if (new_cc[i, j] != old_cc[i, j])
                    {
                        res = false;
                        break;
                    }
                }

                if (!res) break;
            }

            // Only the upper triangle is copied, matching the part that is compared.
            for (int i = 0; i < n; i++)
            {
                for (int j = i; j < n; j++)
                {
                    old_cc[i, j] = new_cc[i, j];
                }
            }

            return res;
        }

        /// <summary>
        /// Returns true when the sort index permutations of W along dimension 0 and H along
        /// dimension 1 match those from the previous call; otherwise it stores the new ones and
        /// returns false.
        /// </summary>
        private bool CheckBiClusters()
        {
            bool res = true;
            ILArray<int> indexesW = new int[] { };
            ILMath.sort(Wmatrix, indexesW, 0, true);
            ILArray<int> wbic = indexesW;
            ILArray<int> indexesH = new int[] { };
            ILMath.sort(Hmatrix, indexesH, 1, true);
            ILArray<int> hbic = indexesH;

            // Whether this compares contents or references depends on ILArray's Equals.
            if (Object.Equals(hbic, HBiClusters) && Object.Equals(wbic, WBiClusters))
                res = true;
            else
            {
                HBiClusters = hbic;
                WBiClusters = wbic;
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Keeps a list of at most 10 terms: it appends while there are fewer than 10, then
        /// overwrites the smallest-valued entry with the new term if the new value is larger, e.g.
        /// values 1 to 10 plus a new 5.5 replace the entry holding 1. The entry is found by its
        /// index field and mutated in place.
        /// </summary>
        private void FindMin(ref LinkedList<term> list, term value)
        {
            int MinId = 0;
            double minValue = 0;
            bool first = true;

            if (list.Count < 10)
            {
                list.AddLast(value);
                return;
            }

            // The first flag seeds the minimum from the list's own first element rather than from
            // the initial 0.
            foreach (var val in list)
            {
                if (first || val.value < minValue)
                {
                    first = false;
                    minValue = val.value;
                    MinId = val.index;
                }
            }

            if (value.value > minValue)
            {
                var el = list.First;
                for (int i = 0; i < 10; i++)
                {
                    if (el.Value.index == MinId)
                    {
                        el.Value.index = value.index;
                        el.Value.value = value.value;

                        return;
                    }
                    el = el.Next;
                }
            }
        }

        /// <summary>
        /// Parsen der Vmatrix
        /// </summary>
        /// <param name="Vmatrix"></param>
        public void AddVMatrix(ILArray<double> Vmatrix)
        {
            // Stored as given, without the constructor's transpose; p and n follow its two
            // dimensions.
            this.Vmatrix = Vmatrix;
            this.p = Vmatrix.Size[0];
            this.n = Vmatrix.Size[1];
        }

        /// <summary>
        /// Parsen der Wmatrix
        /// </summary>
        /// <param name="Wmatrix"></param>
        public void AddWmatrix(double[,] Wmatrix)
        {
            // The argument is transposed after conversion and the cached copy cleared; p comes
            // from the result's first dimension.
            this.Wmatrix =  Wmatrix;
            this.Wmatrix = this.Wmatrix.T;
            _Wmatrix = null;
            p = this.Wmatrix.Size[0];
        }

        /// <summary>
        /// Parsen der Hmatrix
        /// </summary>
        /// <param name="Hmatrix"></param>
        public void AddHmatrix(double[,] Hmatrix)
        {
            // Same for H; n comes from the result's second dimension.
            this.Hmatrix = Hmatrix;
            this.Hmatrix = this.Hmatrix.T;
            _Hmatrix = null;
            n = this.Hmatrix.Size[1];
        }

        /// <summary>
        /// Erstellt ein entsprechendes NMF-Objekt anhand der eingehenden Methode
        /// </summary>
        /// <param name="method"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static NMF GetNMFByMethod(Methods method, Matrix data)
        {
            // Factory choosing the subclass; FABIA and FABIAS share one class that receives the
            // method, and any other value falls back to LSE.
            switch (method)
            {
                case Methods.PLSA:
                    return new PLSA(data);
                case Methods.LEAST_SQUARE_ERROR:
                    return new LSE(data);
                case Methods.KULLBACK_LIEBER:
                    return new KullbackLeibler(data);
                case Methods.NonSmooth_KULLBACK_LIEBER:
                    return new nsKullbackLeibler(data);
                case Methods.FABIA:
                case Methods.FABIAS:
                    return new FABIA(method, data);
                default:
                    return new LSE(data);
            }
        }

        /// <summary>
        /// Element-by-element copy into a new .NET array of the same shape.
        /// </summary>
        public static double[,] ConvertArray(ILArray<double> data)
        {
            double[,] ret = new double[data.Size[0], data.Size[1]];
            for (int i = 0; i < data.Size[0]; i++)
            {
                for (int j = 0; j < data.Size[1]; j++)
                {
                    ret[i, j] = data.GetValue(i, j);
                }
            }

            return ret;
        }

        /// <summary>
        /// Each read builds a fresh copy, so edits to the returned array do not alter Wmatrix, and
        /// repeated reads repeat the full copy.
        /// </summary>
        public double[,] GetWmatrix
        {
            get
            {
                return ConvertArray(Wmatrix);
            }
        }

        public double[,] GetHmatrix
        {
            get
            {
                return ConvertArray(Hmatrix);
            }
        }
    }

    /// <summary>
    /// Mutable index/value pair held in FindMin's list of at most 10.
    /// </summary>
    public class term
    {
        public int index;
        public double value;

        public term(int index, double value)
        {
            this.index = index;
            this.value = value;
        }
    }
}
