namespace AspectAnalyzerCommon
{
    /// <summary>
    /// Kinds of work that a <see cref="ComputeItem"/> carries.
    /// </summary>
    public enum ComputeItemsTypes
    {
        BiClustering,
        GetBiclusters,
        SIMILARITY_JACCARD,
        Merging_Hungarian,
        Merging_Pierskalla,
        Merging_TriCluster
    }
}
