/*
 * Declares ResultSet, which holds no data and has only a parameterless constructor.
 */
namespace BiClusteringCommon
{
    using Common;
    using BiClusteringCommon;

    public class ResultSet
    {
        public ResultSet()
        {

        }
    }

}
