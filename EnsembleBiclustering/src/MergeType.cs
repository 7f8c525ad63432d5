/*
 * Enumerates two merge modes as a plain enum: Standard and ByACV.
 */
using System.Runtime.Serialization.Formatters.Binary;

namespace EnsembleBiclustering
{
    public enum MergeType
    {
        Standard,
        ByACV,
    }
}
