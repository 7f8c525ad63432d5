using BiClusteringCommon;

namespace AspectAnalyzerCommon.Tools
{
    /// <summary>
    /// Results still to compute for a matrix: how many, by which method, with how many biclusters.
    /// </summary>
    public class ItemToCompute
    {
        public int ID { get; private set; }
        public int Count { get; private set; }
        public Methods Method { get; private set; }
        public int Aspects { get; private set; }

        public ItemToCompute(int id, int count, int method, int aspects)
        {
            ID = id;
            Count = count;
            Method = (Methods)method;
            Aspects = aspects;
        }
    }
}
