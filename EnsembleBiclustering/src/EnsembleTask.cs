/*
 * Base for tasks that combine the outputs of several biclustering tasks. SetEnsemble stores copies
 * of those tasks, the two getters return copies of their biclusters, and subclasses override
 * Compute to produce the combined result.
 */
using BiClusteringCommon;
using ILNumerics;
using System;
using System.Collections.Generic;

namespace EnsembleBiclustering
{
    [Serializable]
    public class EnsembleTask : BiclusteringTask
    {
        /// <summary>
        /// Stays null until SetEnsemble receives a non-empty list; the getters treat null and empty
        /// the same way.
        /// </summary>
        protected List<BiclusteringTask> TasksToEnsemble;
        /// <summary>
        /// Defaults to true and is changed only through the Multithreading parameter.
        /// </summary>
        protected bool Multithreading = true;
        public EnsembleTask(Matrix Vmatrix, Methods Method, int? IdResult) : base(Vmatrix, Method, IdResult)
        {

        }
        public EnsembleTask(EnsembleTask Copy) : base(Copy)
        {
            this.SetEnsemble(Copy.TasksToEnsemble);
        }
        public EnsembleTask(BiclusteringTask Copy) : base(Copy)
        { }
        /// <summary>
        /// A null or empty list leaves the current ensemble unchanged. Otherwise the ensemble is
        /// replaced by a new list holding a BiclusteringTask copy of each entry, so adding or
        /// removing items in the caller's list does not affect it.
        /// </summary>
        public void SetEnsemble(List<BiclusteringTask>Ensemble)
        {
            if(Ensemble!=null && Ensemble.Count > 0)
            {
                TasksToEnsemble = new List<BiclusteringTask>();
                Ensemble.ForEach(item =>
                {
                    TasksToEnsemble.Add(new BiclusteringTask(item));
                });
            }
        }
        /// <summary>
        /// Only NumberOfBiClusters and Multithreading are read, and any other parameter is skipped;
        /// Convert throws if a value cannot be converted.
        /// </summary>
        public override void ParseParameters(List<Tuple<MethodsParameters, object>> Params)
        {
            foreach (Tuple<MethodsParameters, object> item in Params)
            {
                switch (item.Item1)
                {
                    case MethodsParameters.NumberOfBiClusters:
                        ExpectedBiClusterCount = Convert.ToInt32(item.Item2);
                        break;
                    case MethodsParameters.Multithreading:
                        Multithreading = Convert.ToBoolean(item.Item2);
                        break;
                }
            }
        }
        /// <summary>
        /// Tasks without biclusters are skipped, so list positions need not match positions in
        /// TasksToEnsemble.
        /// </summary>
        public List<List<Bicluster>> GetBiclustersListGruppedByTask()
        {
            List<List<Bicluster>> RetVal = new List<List<Bicluster>>();
            if (TasksToEnsemble != null && TasksToEnsemble.Count > 0)
            {
                foreach (var item in TasksToEnsemble)
                {
                    if(item.FoundedBiclusters!=null && item.FoundedBiclusters.Count>0)
                    {
                        List<Bicluster> NewItem = new List<Bicluster>();
                        item.FoundedBiclusters.ForEach(bic => {
                            NewItem.Add(new Bicluster(bic));
                        });
                        RetVal.Add(NewItem);
                    }    
                }
            }
            return RetVal;
        }
        /// <summary>
        /// Flattens copies of the biclusters of all tasks into one list, in task order.
        /// </summary>
        public List<Bicluster> GetBiclustersList()
        {
            List<Bicluster> RetVal = new List<Bicluster>();
            if (TasksToEnsemble != null && TasksToEnsemble.Count > 0)
            {
                foreach (var item in TasksToEnsemble)
                {
                    if (item.FoundedBiclusters != null && item.FoundedBiclusters.Count > 0)
                    {
                        item.FoundedBiclusters.ForEach( bic => {
                            RetVal.Add(new Bicluster(bic));
                        });
                    }
                }
            }
            return RetVal;
        }
        /// <summary>
        /// Returns null here; Consensus overrides it.
        /// </summary>
        public virtual BiclusteringTask Compute()
        {
            return null;
        }
    }
    
}
