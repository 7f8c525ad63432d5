/*
 * Holds one named numeric result of a biclustering task, with optional IDs and an IndexNbr that
 * orders repeated features of the same type.
 */
using System;

namespace BiClusteringCommon
{
    [Serializable()]
    public class FeatureResult
    {
        public int? IdFeature;
        public int? IdResult;

        public FetureType type;
        public double value;
        public int IndexNbr;


        public FeatureResult(FetureType type,double value)
        {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="Copy"></param>
        public FeatureResult(FeatureResult Copy)
        {
            // The copy keeps IdResult, type, value and IndexNbr, while IdFeature stays null.
            this.IdResult = Copy.IdResult;
            this.type = Copy.type;
            this.value = Copy.value;
            this.IndexNbr = Copy.IndexNbr;
        }

    }
}
