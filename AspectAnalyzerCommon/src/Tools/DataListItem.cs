using BiClusteringCommon;

namespace AspectAnalyzerCommon.Tools
{
    /// <summary>
    /// A row of the Data view: a matrix, a group of results of one method and K, or one result.
    /// </summary>
    public class DataListItem
    {
        public int _ID;
        public int ID { get { return _ID; } }
        public string NAME { get; private set; }
        public string GROUP { get; private set; }
        public int DIM1 { get; private set; }
        public int DIM2 { get; private set; }
        public int RESNUM { get; private set; }
        public Methods METHOD { get; private set; }
        public int K { get; private set; }
        public double AVG { get; private set; }
        public double MIN { get; private set; }
        public double MAX { get; private set; }
        public double SAVG { get; private set; }
        public double SMIN { get; private set; }
        public double SMAX { get; private set; }

        /// <summary>A matrix with its number of results.</summary>
        public DataListItem(int id, string name, string group, int dim1, int dim2, int resultsCount)
        {
            _ID = id;
            NAME = name;
            GROUP = group;
            DIM1 = dim1;
            DIM2 = dim2;
            RESNUM = resultsCount;
        }

        /// <summary>The results of one method and K with the ACV of their biclusters.</summary>
        public DataListItem(int method, int k, int count, double avg, double min, double max)
        {
            METHOD = (Methods)method;
            K = k;
            RESNUM = count;
            AVG = avg;
            MIN = min;
            MAX = max;
        }

        /// <summary>One result with the ACV and the similarity of its biclusters.</summary>
        public DataListItem(int idResult, int method, double avg, double min, double max, double savg, double smin, double smax)
        {
            _ID = idResult;
            METHOD = (Methods)method;
            AVG = avg;
            MIN = min;
            MAX = max;
            SAVG = savg;
            SMIN = smin;
            SMAX = smax;
        }
    }
}
