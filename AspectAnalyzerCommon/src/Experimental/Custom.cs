using System;
using System.Collections.Generic;
using System.Linq;
using BiClusteringCommon;
using Common;
using HungarianAlgorithm;
using MAPCommon;
using AspectAnalyzerCommon.Tools;

namespace AspectAnalyzerCommon.Experimental
{
    /// <summary>
    /// Work on computed and stored results.
    /// </summary>
    public static class Custom
    {
        /// <summary>
        /// Extracts the task's biclusters into FoundedBiclusters and post-processes them (ACV,
        /// similarity to the expected biclusters, features).
        /// </summary>
        /// <returns>the task, or null when it fails</returns>
        public static BiclusteringTask GetBiclusters(BiclusteringTask task)
        {
            try
            {
                List<Bicluster> biclusters = new List<Bicluster>(task.GetBiclusters());
                task.FoundedBiclusters.Clear();
                task.FoundedBiclusters.AddRange(biclusters);
                task.PostProcessingTask();
                return task;
            }
            catch (Exception ex)
            {
                Logger.Log(String.Format("Error in GetBiclusters. Message: {0}, Stack Trace: {1}", ex.Message, ex.StackTrace), LogTypes.Error, Globals.logfilename);
                return null;
            }
        }

        /// <summary>
        /// For each stored matrix with an ID from <paramref name="first"/> to <paramref name="last"/>,
        /// logs the average Jaccard similarity of the best matching between its two results with
        /// the most biclusters.
        /// </summary>
        public static void CompareBigTwo(int first, int last)
        {
            foreach (DataListItem matrix in ComputingEngine.DB.GetVmatrixList().FindAll(m => m._ID >= first && m._ID <= last))
            {
                List<BiclusteringTask> results = ComputingEngine.DB.GetResult(null, matrix._ID, false, null, null)
                    .OrderByDescending(r => r.FoundedBiclusters.Count).Take(2).ToList();
                if (results.Count < 2)
                    continue;
                ClassicalHungarian hungarian = new ClassicalHungarian();
                hungarian.SetCostMatrix(BiClusteringUtils.GetCostMatrixForBiclusters(results[0].FoundedBiclusters, results[1].FoundedBiclusters, BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex), Function.Max);
                double? similarity = hungarian.RunMunkres();
                Logger.Log(String.Format("CompareBigTwo: matrix {0}, results {1} and {2}, similarity {3}", matrix._ID, results[0].IdResult, results[1].IdResult, similarity), LogTypes.Info, Globals.logfilename);
            }
        }
    }
}
