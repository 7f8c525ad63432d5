using System;
using System.Linq;

namespace BiClusteringCommon
{
    /// <summary>
    /// The Similarity methods implemented in the application
    /// </summary>
    public enum SimilarityMethods
    {
        /// <summary>
        /// Levenstein distance
        /// </summary>
        LevenshteinDistance,
        /// <summary>
        /// Jaccard Index
        /// </summary>
        JaccardIndex,
        /// <summary>
        /// Jaccard Weighted Index
        /// </summary>
        JaccardWeighted,
        /// <summary>
        /// A combination of Jaccard Index and Levenshtein distance where both of them have an weight of 0.5
        /// </summary>
        BothAsOne
    };

    /// <summary>
    /// The Biclustering methods implemented in the application
    /// </summary>
    public enum Methods
    {
        /// <summary>
        /// PLSA
        /// </summary>
        PLSA,
        /// <summary>
        /// Kullback - Lieber
        /// </summary>
        KULLBACK_LIEBER,
        /// <summary>
        /// Least Square Error
        /// </summary>
        LEAST_SQUARE_ERROR,
        /// <summary>
        /// Non Smooth Kullback - Lieber
        /// </summary>
        NonSmooth_KULLBACK_LIEBER,
        /// <summary>
        /// Fabia
        /// </summary>
        FABIA,
        /// <summary>
        /// Fabia with sparseness
        /// </summary>
        FABIAS, 
        /// <summary>
        /// Qubic
        /// </summary>
        QUBIC, 
        /// <summary>
        /// Consensus
        /// </summary>
        CONSENSUS,
        /// <summary>
        /// Triclustering
        /// </summary>
        TRICLUSTERING, 
        /// <summary>
        /// Unknown for when the plugin has no informaation about the Algorithm
        /// </summary>
        Unknown = -1
    };

    /// <summary>
    /// The methods extracting the biclusters from the Z and A matrix from some algorithms
    /// </summary>
    public enum ExtractingMethod
    {
        Average,
        STD_1,
        STD_2,
        Zero,
        Avg_plus_1_STD,
        Avg_plus_2_STD,
        Avg_plus_3_STD,
        Quadrille,
        Custom,
        Automatic
    };

    /// <summary>
    /// All the parameters that may occur in one Algorithm
    /// </summary>
    public enum MethodsParameters
    {
        MaxMunberOfSteps,
        NumberOfBiClusters,
        ExtractionMethod,
        Multithreading,
        Theta
    };

    /// <summary>
    /// The types of BC structures
    /// </summary>
    public enum BiclusterStructure
    {
        /// <summary>
        /// A constant bicluster must be of the form pi + pj
        /// </summary>
        Constant,
        /// <summary>
        /// A constant upregulated bicluster must be of the form pi + pj + c where c is a positive value greate than 1.5 * Std_Dev
        /// </summary>
        ConstantUpregulated,
        /// <summary>
        /// A constant on rows bicluster must be of the form pi, where j is in interval [a, b]
        /// </summary>
        ConstantOnRows,
        /// <summary>
        /// A constant on columns bicluster must be of the form pj, where i is in interval [a, b]
        /// </summary>
        ConstantOnColumns,
        /// <summary>
        /// A plaid bicluster is of the form pi + pj + c, where c is in the interval [0, Max_value]
        /// </summary>
        Plaid,
        /// <summary>
        /// A scaled bicluster is of the form pi * pj
        /// </summary>
        Scaled,
        /// <summary>
        /// A shift bicluster is of the form pi + md + c, where md is the mean of the data matrix
        /// </summary>
        Shifted,
        /// <summary>
        /// A scaled-shift bicluster is of the form ˆpij = pi ∗ pj + pi +pj + c
        /// </summary>
        ScaledShifted
    };

    public enum FetureType
    {
        SimilarityJaccard_Average = 1,
        SimilarityJaccard_1STD = 2,
        SimilarityJaccard_2STD = 3,
        SimilarityJaccard_0 = 4,
        SimilarityJaccard_plus_1_STD = 5,
        SimilarityJaccard_plus_2_STD = 6,
        SimilarityJaccard_plus_3_STD = 7,
        SimilarityJaccard_Quadrille = 8,
        SimilarityLevenstine = 9,
        MSR = 10, 
        ACV = 11, 
        ASR = 12, 
        SimilarityJaccard_Custom = 13, 
        Divergence = 14,
        BiclusterCount = 15, 
        AverageACV = 16, 
        AverageSimilarity = 17
    }

    /// <summary>
    /// The likelihood type for some algorithms
    /// </summary>
    public enum LikelihoodType
    {
        Min,
        Max,
        CloseToZero,
        AVC
    }

    public enum FileExtensions
    {
        PNG,
        TXT,
        BMP
    }

    public enum MatrixType
    {
        V = 1,
        W = 2,
        H = 3
    };

    public enum BiclusterCompareMode
    {
        Both,
        First,
        Second
    };


}
