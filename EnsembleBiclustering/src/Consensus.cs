/*
 * Builds one consensus set of biclusters from several biclustering results that each hold the same
 * number of biclusters. SortResults first orders the results into a greedy chain in which each
 * next result is the most similar one still unplaced. A pair of results is scored by the total
 * Jaccard similarity of its best one-to-one Hungarian matching. Consecutive results in that order
 * are matched again, and following the matches from each bicluster of the first result yields one
 * chain with one bicluster per result. Each chain is merged by weighting its indices by summed
 * ACV, and the weakest outputs are dropped when a maximum count is given.
 */
using BiClusteringCommon;
using HungarianAlgorithm;
using ILNumerics;
using MAPCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using static BiClusteringCommon.BiClusteringUtils;
using Common;

namespace EnsembleBiclustering
{
    /// <summary>
    /// Ensemble task whose Compute merges the results held in TasksToEnsemble into
    /// FoundedBiclusters.
    /// </summary>
    [Serializable]
    public class Consensus: EnsembleTask
    {
        /// <summary>
        /// Chooses the merge strategy in CreateGenericBiclusters: MergeType.Standard uses weight
        /// thresholds, and any other value uses greedy growth driven by ACV.
        /// </summary>
        MergeType ExtractType;
        /// <summary>
        /// Registers the task under Methods.CONSENSUS; the tasks to merge are supplied separately
        /// through SetEnsemble.
        /// </summary>
        public Consensus(BiClusteringCommon.Matrix Vmatrix, int? IdResult)
            : base(Vmatrix, BiClusteringCommon.Methods.CONSENSUS, IdResult)
        { }
        /// <summary>
        /// Goes through EnsembleTask's copy constructor, which also copies the source's ensemble
        /// tasks.
        /// </summary>
        public Consensus(Consensus Copy) : base(Copy)
        { }
        /// <summary>
        /// Merges with Percentage 100, MinClusterSize 10 and no cap, so in Standard mode the
        /// starting weight threshold is 100 times the number of results. Returns this on success.
        /// Any exception is logged and yields null, including the NullReferenceException raised
        /// when no ensemble was set.
        /// </summary>
        public override BiclusteringTask Compute()
        {
            try
            {
                //Generating
                CreateGenericBiclusters(TasksToEnsemble, 100, 10, null).ForEach(item =>
                {
                    // Each merged bicluster is copied before it is stored, and PostProcessingTask
                    // runs only after all of them are added.
                    FoundedBiclusters.Add(new Bicluster(item));
                });
                PostProcessingTask();
                return this;
            }
            catch (Exception ex)
            {
                Common.Logger.Log(string.Format("Error in Compute. Message: {0}, Stack Trace: {1}", ex.Message, ex.StackTrace), LogTypes.Error);
                return null;
            }
        }
        /// <summary>
        /// Matches biclusters across results in their given order. Result j is matched to result
        /// j+1 by a Hungarian assignment that maximises Jaccard similarity, and the matches are
        /// chained from each bicluster of the first result. Entry i of the array holds one
        /// bicluster per result. Errors are logged rather than thrown, so the caller gets null or
        /// an array filled only up to the failure.
        /// </summary>
        public List<Bicluster>[] GenerateTwoDimensionalMunkres(List<List<Bicluster>> Results)
        {
            List<Bicluster>[] RetVal = null;
            try
            {
                //Basic control
                if (Results == null || Results.Count == 0)
                    throw new Exception("No results");
                // Equal bicluster counts keep every cost matrix square.
                if (!Results.TrueForAll(q => q.Count == Results[0].Count))
                    throw new Exception("Results inconsistent");
                //If have one result, only return item
                if (Results.Count == 1)
                    return Results[0].Select(q => new List<Bicluster> { q }).ToArray();
                //Computing
                //CostMatrices
                ClassicalHungarian hungarian = new ClassicalHungarian();
                List<int[,]> HMs = new List<int[,]>();
                for (int j = 0; j < Results.Count - 1; j++)
                {
                    double[,] CostMatrix = BiClusteringCommon.BiClusteringUtils.GetCostMatrixForBiclusters(Results[j], Results[j + 1], BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex);
                    hungarian.SetCostMatrix(CostMatrix, Function.Max);
                    hungarian.RunMunkres();
                    // The solver instance is reused for every pair, so its assignment matrix is
                    // cloned to keep each stored matrix independent of later runs.
                    HMs.Add((int[,])hungarian.M.Clone());
                }

                int BiclusterCount = Results[0].Count;
                // idx[j] is the position in result j of the bicluster chained to bicluster i of
                // the first result; the array is shared across all i because each entry is
                // rewritten before it is read.
                int[] idx = new int[Results.Count];
                RetVal = new List<Bicluster>[BiclusterCount];
                for (int i = 0; i < BiclusterCount; i++)
                {
                    for (int j = 0; j < Results.Count - 1; j++)
                    {
                        if (j == 0)
                            idx[j] = i;
                        // -1 marks that no match has been found yet.
                        idx[j + 1] = -1;
                        for (int k = 0; k < BiclusterCount; k++)
                        {
                            // A 1 in row idx[j] marks the column assigned to that bicluster, so
                            // the first such k is its match in result j+1.
                            if (HMs[j][idx[j], k] == 1)
                            {
                                idx[j + 1] = k;
                                break;
                            }
                        }
                    }
                    // For example, with three results, if HMs[0][2,4] and HMs[1][4,0] are 1, then
                    // chain 2 is Results[0][2], Results[1][4], Results[2][0].
                    RetVal[i] = new List<Bicluster>();
                    for (int cnt = 0; cnt < Results.Count; cnt++)
                        RetVal[i].Add(Results[cnt][idx[cnt]]);
                }

            }
            catch (Exception ex)
            {
                Common.Logger.Log(string.Format("GenerateTwoDimensionalMunkres Error: {0}", ex.Message), LogTypes.Error);
            }
            return RetVal;
        }
        /// <summary>
        /// Same as the four-argument overload with no cap on the number of returned biclusters.
        /// </summary>
        public List<Bicluster> CreateGenericBiclusters(List<BiclusteringTask> Results, double Percentage, int MinClusterSize)
        {
            return CreateGenericBiclusters(Results, Percentage, MinClusterSize, null);
        }
        /// <summary>
        /// Uses each task's FoundedBiclusters list itself, not a copy, so the ACV values computed
        /// while merging are written onto those biclusters.
        /// </summary>
        public List<Bicluster> CreateGenericBiclusters(List<BiclusteringTask> Results, double Percentage, int MinClusterSize, int? MaxBiclusterNum)
        {
            List<List<Bicluster>> TestVals = new List<List<Bicluster>>();
            foreach (var item in Results)
            {
                TestVals.Add(item.FoundedBiclusters);
            }
            return CreateGenericBiclusters(TestVals, Percentage, MinClusterSize, MaxBiclusterNum);
        }
        /// <summary>
        /// Same as the four-argument overload with no cap on the number of returned biclusters.
        /// </summary>
        public List<Bicluster> CreateGenericBiclusters(List<List<Bicluster>> Results, double Percentage, int MinClusterSize)
        {
            return CreateGenericBiclusters(Results, Percentage, MinClusterSize, null);
        }
        /// <summary>
        /// Orders the results as a greedy path. Every pair is scored by its Hungarian total, the
        /// highest-scoring pair starts the path, and each step appends the unplaced result scoring
        /// highest against the current end. Example: if AB=5, AC=3 and BC=4, then AB is picked,
        /// giving [A,B]. The pairs touching A are removed, BC is the best pair touching B, and the
        /// order becomes [A,B,C].
        /// </summary>
        private List<List<Bicluster>> SortResults(List<List<Bicluster>> UnSortedResults)
        {
            List<List<Bicluster>> SortedResults = new List<List<Bicluster>>();
            List<Tuple<int, int, double>> Simi = new List<Tuple<int, int, double>>();
            HungarianAlgorithm.ClassicalHungarian HungarianState = new HungarianAlgorithm.ClassicalHungarian();
            for (int i = 0; i < UnSortedResults.Count; i++)
            {
                for (int j = 0; j < UnSortedResults.Count; j++)
                {
                    // Each unordered pair is scored once; since the lower index is met first,
                    // Item1 is always smaller than Item2.
                    if (j != i && !Simi.Exists(q => q.Item1 == i && q.Item2 == j) && !Simi.Exists(q => q.Item1 == j && q.Item2 == i))
                    {
                        double[,] CMatrix = BiClusteringCommon.BiClusteringUtils.GetCostMatrixForBiclusters(UnSortedResults[i], UnSortedResults[j], BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex);
                        HungarianState.SetCostMatrix(CMatrix, MAPCommon.Function.Max);
                        // The value returned by RunMunkres is the pair's score; .Value throws if
                        // it is null.
                        double? Munkres = HungarianState.RunMunkres();
                        Simi.Add(new Tuple<int, int, double>(i, j, Munkres.Value));
                    }
                }
            }
            //First two item
            int First = Simi.FindIndex(q => q.Item3 == Simi.Max(m => m.Item3));

            int SecondItem = Simi[First].Item2;
            First = Simi[First].Item1;
            // Removing every pair that touches a placed result keeps that result from being chosen
            // again.
            Simi.RemoveAll(q => q.Item1 == First || q.Item2 == First);
            SortedResults.Add(UnSortedResults[First]);
            SortedResults.Add(UnSortedResults[SecondItem]);
            // All pairs were scored, so a pair touching the current end exists while any result is
            // unplaced, and Simi empties exactly when all are placed; each result therefore
            // appears once.
            while (Simi.Count > 0)
            {
                First = SecondItem;
                double MaxVal = Simi.Where(q => q.Item1 == First || q.Item2 == First).Max(q => q.Item3);
                int Index = Simi.FindIndex(q => q.Item3 == MaxVal && (q.Item1 == First || q.Item2 == First));
                if (Simi[Index].Item1 == First)
                    SecondItem = Simi[Index].Item2;
                else
                    SecondItem = Simi[Index].Item1;
                Simi.RemoveAll(q => q.Item1 == First || q.Item2 == First);
                SortedResults.Add(UnSortedResults[SecondItem]);
            }
            return SortedResults;
        }
        /// <summary>
        /// Validates the input, sorts the results, chains matched biclusters across consecutive
        /// sorted results and merges each chain into one bicluster using ExtractType. The output
        /// can be shorter than the number of chains, because chains with zero average ACV are
        /// skipped and MaxBiclusterNum trims the weakest.
        /// </summary>
        public List<Bicluster> CreateGenericBiclusters(List<List<Bicluster>> OrgResults, double Percentage, int MinClusterSize, int? MaxBiclusterNum)
        {
            List<Bicluster>[] RetVal;
            List<double>[] ValuesOfConsensus;
            List<Bicluster> FinalRetVal = new List<Bicluster>();
            //Basic control
            if (OrgResults == null || OrgResults.Count == 0)
                throw new Exception("No results");
            // With a single result its own list is returned as is, without merging or copying.
            if (!OrgResults.TrueForAll(q => q.Count == OrgResults[0].Count))
                throw new Exception("Results inconsistent");
            //If have one result, only return item
            if (OrgResults.Count == 1)
                return OrgResults[0];
            //Sorting
            List<List<Bicluster>> Results = SortResults(OrgResults);
            // HMs[j-1] and CMs[j-1] hold the assignment matrix and the C_orig matrix for sorted
            // results j-1 and j.
            List<int[,]> HMs = new List<int[,]>();
            List<double[,]> CMs = new List<double[,]>();
            RetVal = new List<Bicluster>[Results[0].Count];
            // ValuesOfConsensus[i] collects the C_orig value at each matched pair along chain i;
            // it scores outputs for the cap when there is no DataMatrix.
            ValuesOfConsensus = new List<double>[Results[0].Count];
            HungarianAlgorithm.ClassicalHungarian hungarian = new HungarianAlgorithm.ClassicalHungarian();
            for (int j = 1; j < Results.Count; j++)
            {
                double[,] CostMatrix = BiClusteringCommon.BiClusteringUtils.GetCostMatrixForBiclusters(Results[j-1], Results[j], BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex);
                hungarian.SetCostMatrix(CostMatrix, Function.Max);
                hungarian.RunMunkres();
                HMs.Add(hungarian.M);
                CMs.Add(hungarian.C_orig);
            }
            
            int BiclusterCount = Results[0].Count;
            for (int i = 0; i < BiclusterCount; i++)
            {
                // idx is rebuilt for each chain: idx[0] is i, and the later entries stay -1 until
                // matched.
                int[] idx = new int[Results.Count];
                idx[0] = i;
                for (int j = 1; j < idx.Length; j++)
                    idx[j] = -1;
                for (int j = 1; j < Results.Count; j++)
                {
                    for (int k = 0; k < BiclusterCount; k++)
                    {
                        if (HMs[j-1][idx[j-1], k] == 1)
                        {                            
                            idx[j] = k;
                            if (ValuesOfConsensus[i]==null)                            
                                ValuesOfConsensus[i] = new List<double>();                            
                            ValuesOfConsensus[i].Add(CMs[j-1][idx[j-1], k]);
                            break;
                        }
                    }
                }
                RetVal[i] = new List<Bicluster>();
                for (int cnt = 0; cnt < idx.Length; cnt++)
                    RetVal[i].Add(Results[cnt][idx[cnt]]);
            }
            //Optimizing
            for (int n = 0; n < RetVal.Length; n++)
            {
                // With a DataMatrix, each chain member's ACV is recomputed (0 when either index
                // list is empty), and a chain whose average ACV is 0 produces no output. Without a
                // DataMatrix, the members must already carry an ACV, since .Value is read below.
                if (DataMatrix != null)
                {
                    RetVal[n].ForEach(item => {
                        if (item.cluster1.Count > 0 && item.cluster2.Count > 0)
                            item.ACV = AverageCorrelationValue(item.cluster1.ToArray(), item.cluster2.ToArray());
                        else
                            item.ACV = 0;
                    });
                    
                    if (RetVal[n].Average(m => m.ACV)==0)
                        continue;
                }
                // Weights every index by the sum of the ACVs of the chain members that contain it
                // (see ClusterItem.Weight), with cluster1 and cluster2 indices kept in separate
                // collectors.
                if (ExtractType == MergeType.Standard)
                {
                    List<ClusterItem> Collector1 = new List<ClusterItem>();
                    List<ClusterItem> Collector2 = new List<ClusterItem>();
                    foreach (var bicluster in RetVal[n])
                    {
                        foreach (var c1 in bicluster.cluster1)
                        {
                            if (Collector1.Exists(q => q.Index == c1))
                                Collector1.First(q => q.Index == c1).IncreaseWeight(bicluster.ACV.Value);
                            else
                            {
                                ClusterItem ci = new ClusterItem(c1, bicluster.ACV.Value);
                                Collector1.Add(ci);
                            }
                        }
                        foreach (var c2 in bicluster.cluster2)
                        {
                            if (Collector2.Exists(q => q.Index == c2))
                                Collector2.First(q => q.Index == c2).IncreaseWeight(bicluster.ACV.Value);
                            else
                            {
                                ClusterItem ci = new ClusterItem(c2, bicluster.ACV.Value);
                                Collector2.Add(ci);
                            }
                        }
                    }
                    //Greff check
                    double Percentage1 = (int)Math.Round(Results.Count * Percentage);
                    List<int> FinalCluster1 = new List<int>();
                    List<int> FinalCluster2 = new List<int>();
                    while (true)
                    {
                        FinalCluster1.Clear();
                        foreach (var item in Collector1)
                        {
                            if (item.Weight >= Percentage1)
                                FinalCluster1.Add(item.Index);
                        }
                        if (FinalCluster1.Count >= MinClusterSize || Percentage1 <= 0.1)
                            break;
                        else
                            Percentage1 = Percentage1 * 0.9;
                    }
                    // The second dimension restarts from the same initial threshold, however far
                    // the first one decayed.
                    Percentage1 = (int)Math.Round(Results.Count * Percentage);
                    while (true)
                    {
                        FinalCluster2.Clear();
                        foreach (var item in Collector2)
                        {
                            if (item.Weight >= Percentage1)
                                FinalCluster2.Add(item.Index);
                        }
                        if (FinalCluster2.Count >= MinClusterSize || Percentage1 <= 0.1)
                            break;
                        else
                            Percentage1 = Percentage1 * 0.9;
                    }
                    // The Standard merge sets no ACV on the resulting bicluster.
                    FinalRetVal.Add(new Bicluster(null, FinalCluster1.ToArray(), FinalCluster2.ToArray()));
                }
                else
                {
                    // Uses the same ACV-sum weighting, then grows one bicluster greedily by ACV
                    // instead of applying a threshold.
                    List<ClusterItem> Collector1 = new List<ClusterItem>();
                    List<ClusterItem> Collector2 = new List<ClusterItem>();
                    foreach (var bicluster in RetVal[n])
                    {
                        foreach (var c1 in bicluster.cluster1)
                        {
                            if (Collector1.Exists(q => q.Index == c1))
                                Collector1.First(q => q.Index == c1).IncreaseWeight(bicluster.ACV.Value);
                            else
                            {
                                ClusterItem ci = new ClusterItem(c1, bicluster.ACV.Value);
                                Collector1.Add(ci);
                            }
                        }
                        foreach (var c2 in bicluster.cluster2)
                        {
                            if (Collector2.Exists(q => q.Index == c2))
                                Collector2.First(q => q.Index == c2).IncreaseWeight(bicluster.ACV.Value);
                            else
                            {
                                ClusterItem ci = new ClusterItem(c2, bicluster.ACV.Value);
                                Collector2.Add(ci);
                            }
                        }
                    }
                    //Greff check

                    List<int> FinalCluster1 = new List<int>();
                    List<int> FinalCluster2 = new List<int>();
                    bool finished;
                    //Create first item
                    finished = false;
                    FinalCluster1.Clear();
                    // Seeds each dimension with up to MinClusterSize of the heaviest indices. Ties
                    // go to the index collected first. Chosen indices leave their collector so
                    // they are never offered again.
                    while (FinalCluster1.Count < MinClusterSize && Collector1.Count > 0)
                    {
                        double Max = Collector1.Max(m => m.Weight);
                        int Index = Collector1.First(q => q.Weight == Max).Index;
                        FinalCluster1.Add(Index);
                        Collector1.RemoveAll(q => q.Index == Index);
                    }
                    FinalCluster2.Clear();
                    while (FinalCluster2.Count < MinClusterSize && Collector2.Count > 0)
                    {
                        double Max = Collector2.Max(m => m.Weight);
                        int Index = Collector2.First(q => q.Weight == Max).Index;
                        FinalCluster2.Add(Index);
                        Collector2.RemoveAll(q => q.Index == Index);
                    }

                    finished = false;
                    // Best holds the highest-ACV bicluster found so far, and each pass resets
                    // FinalCluster1 and FinalCluster2 from it.
                    Bicluster Best = new Bicluster(null, FinalCluster1.ToArray(), FinalCluster2.ToArray(), AverageCorrelationValue(FinalCluster1.ToArray(), FinalCluster2.ToArray()));
                    while (!finished)
                    {
                        FinalCluster1.Clear();
                        FinalCluster2.Clear();
                        Best.cluster1.ForEach(item =>
                        {
                            FinalCluster1.Add(item);
                        });
                        Best.cluster2.ForEach(item =>
                        {
                            FinalCluster2.Add(item);
                        });
                        // Each pass offers the heaviest remaining candidate of each dimension
                        // once. A candidate is kept if ACV does not drop, since ties count as an
                        // improvement, and is removed again otherwise; either way it leaves its
                        // collector. The second-dimension test uses the first dimension as just
                        // updated. The loop therefore ends after as many passes as the larger
                        // collector holds, or after one pass when both are already empty.
                        if (Collector1.Count > 0)
                        {
                            double Max = Collector1.Max(m => m.Weight);
                            int Index = Collector1.First(q => q.Weight == Max).Index;
                            FinalCluster1.Add(Index);
                            Collector1.RemoveAll(q => q.Index == Index);
                            Bicluster CurrBest = new Bicluster(null, FinalCluster1.ToArray(), FinalCluster2.ToArray(), AverageCorrelationValue(FinalCluster1.ToArray(), FinalCluster2.ToArray()));
                            if (CurrBest.ACV.Value >= Best.ACV.Value)
                            {
                                Best = CurrBest;
                            }
                            else
                                FinalCluster1.Remove(Index);
                        }
                        if (Collector2.Count > 0)
                        {
                            double Max = Collector2.Max(m => m.Weight);
                            int Index = Collector2.First(q => q.Weight == Max).Index;
                            FinalCluster2.Add(Index);
                            Collector2.RemoveAll(q => q.Index == Index);
                            Bicluster CurrBest = new Bicluster(null, FinalCluster1.ToArray(), FinalCluster2.ToArray(), AverageCorrelationValue(FinalCluster1.ToArray(), FinalCluster2.ToArray()));
                            if (CurrBest.ACV.Value >= Best.ACV.Value)
                            {
                                Best = CurrBest;
                            }
                            else
                                FinalCluster2.Remove(Index);
                        }
                        
                        if (Collector1.Count==0 && Collector2.Count==0)
                        {
                            finished = true;
                        }
                    }
                    FinalRetVal.Add(Best);
                }
            }
            // A given and exceeded cap needs one score per output. The score is the average of the
            // chain's C_orig values, since without a DataMatrix no chain is skipped and chain i is
            // output i. With a DataMatrix, the score is instead the ACV recomputed over the final
            // index lists, which stays aligned with FinalRetVal even when chains were skipped.
            if (MaxBiclusterNum != null && FinalRetVal.Count > MaxBiclusterNum)
            {
                List<double> ConsValues = ValuesOfConsensus.Select(q => q.Average()).ToList();
                if (DataMatrix != null)
                {
                    ConsValues = new double[FinalRetVal.Count].ToList();
                    for (int i = 0; i < FinalRetVal.Count; i++)
                    {
                        if (FinalRetVal[i].cluster1.Count > 0 && FinalRetVal[i].cluster2.Count > 0)
                            ConsValues[i] = AverageCorrelationValue(FinalRetVal[i].cluster1.ToArray(), FinalRetVal[i].cluster2.ToArray());
                        else
                            ConsValues[i] = 0;
                    }
                }
                // Removes the lowest-scoring bicluster and its score, taking the first one on
                // ties, until the count is at most MaxBiclusterNum.
                while (FinalRetVal.Count > MaxBiclusterNum)
                {
                    double MinVal = ConsValues[0];
                    int MinIndex = 0;
                    for (int i = 0; i < ConsValues.Count; i++)
                    {
                        if (ConsValues[i] < MinVal)
                        {
                            MinVal = ConsValues[i];
                            MinIndex = i;
                        }
                    }
                    FinalRetVal.RemoveAt(MinIndex);
                    ConsValues.RemoveAt(MinIndex);
                }
            }
            return FinalRetVal;
        }
    }
    /// <summary>
    /// Accumulates, for one index, the quality of each chain member that contains it.
    /// </summary>
    [Serializable]
    public class ClusterItem
    {
        public int Index { get; private set; }
        public int Count { get; private set; }
        List<double> ACV = new List<double>();
        public ClusterItem(int Index, double Quality)
        {
            this.Index = Index;
            Count = 1;
            ACV.Add(Quality);
        }
        public void IncreaseWeight(double Quality)
        {
            Count++;
            ACV.Add(Quality);
        }
        /// <summary>
        /// Average × Count equals the sum of the recorded qualities; for example, 0.4 and 0.6 give
        /// 0.5 × 2 = 1.0, so an index found in more or better biclusters weighs more.
        /// </summary>
        public double Weight { get { return ACV.Average()*Count; } }
    }
}
