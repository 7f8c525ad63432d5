/*
 * Fits a non-smooth NMF under Kullback-Leibler divergence, approximating V by the product W·S·H,
 * where S is a fixed smoothing matrix built once in PreProcessing. Each UpdateStep applies
 * multiplicative updates, first row by row to H and then column by column to W, recomputing W·S·H
 * before each pass, and finally rescales W so its columns sum to one. DivernegceValue scores the
 * current fit.
 */
namespace NMFs
{
    using System;
    using ILNumerics;
    using System.Linq;
    using BiClusteringCommon;
    [Serializable]
    public class nsKullbackLeibler : NMF
    {

        /// <summary>
        /// Smoothing matrix of size k×k, where k is the expected cluster count. Diagonal entries
        /// are 1−theta+theta/k and off-diagonal entries are theta/k, so each row sums to 1; for k=2
        /// and theta=0.5 it is [[0.75,0.25],[0.25,0.75]].
        /// </summary>
        private ILArray<double> Smatrix;
        protected override void UpdateStep()
        {
            #region Update H

            ILArray<double> WSHMatrix;

            WSHMatrix = ILMath.multiply(ILMath.multiply(Wmatrix, Smatrix), Hmatrix);

            for (int iteratorPosition = 0; iteratorPosition < this.ExpectedBiClusterCount; iteratorPosition++)
            {
                // Column i of W·S, transposed, times the ratio V/(W·S·H). The 1e-15 keeps the
                // ratio finite where the product is zero, and WSHMatrix stays fixed for the whole
                // H pass.
                ILArray<double> numerator = ILMath.multiply(ILMath.multiply(Wmatrix, Smatrix)[$":;{iteratorPosition}"].T, Vmatrix / (WSHMatrix + 1e-15));
                // Row i of H is scaled elementwise by the numerator over the summed column i of
                // W·S, again offset by 1e-15.
                Hmatrix[$"{iteratorPosition};:"] = ILMath.multiplyElem(Hmatrix[$"{iteratorPosition};:"], numerator / (ILMath.sum(ILMath.multiply(Wmatrix, Smatrix)[$":;{iteratorPosition}"], -1) + 1e-15));
            }
            #endregion

            #region Update W

            WSHMatrix = ILMath.multiply(ILMath.multiply(Wmatrix, Smatrix), Hmatrix);

            for (int iteratorPosition = 0; iteratorPosition < this.ExpectedBiClusterCount; iteratorPosition++)
            {
                ILArray<double> UpdateW = ILMath.multiply(ILMath.multiply(Smatrix, Hmatrix)[$"{iteratorPosition};:"], (Vmatrix / (WSHMatrix + 1e-15)).T);

                Wmatrix[$":;{iteratorPosition}"] = ILMath.multiplyElem(Wmatrix[$":;{iteratorPosition}"], UpdateW / (ILMath.sum(ILMath.multiply(Smatrix, Hmatrix)[$"{iteratorPosition};:"], -1) + 1e-15));
            }

            // W is divided by its column sums so each column sums to 1.
            ILArray<double> NormalizingArray = ILMath.sum(Wmatrix, 0);
            Wmatrix = Wmatrix / NormalizingArray;
            #endregion
        }

        protected override double DivernegceValue()
        {
            ILArray<double> WSHMatrix;

            WSHMatrix = ILMath.multiply(ILMath.multiply(Wmatrix, Smatrix), Hmatrix);

            // Generalized KL divergence, the sum of V·log(V/WSH) − V + WSH; the inner 1e-15 keeps
            // log finite where V is zero.
            ILArray<double> divergence = ILMath.sumall(ILMath.multiplyElem(Vmatrix, ILMath.log(ILMath.divide(Vmatrix, (WSHMatrix + 1e-15)) + 1e-15)) - Vmatrix + WSHMatrix);

            return divergence.Sum();
        }

        private void InitializeSmatrix()
        {
            Smatrix = new double[this.ExpectedBiClusterCount,this.ExpectedBiClusterCount];

            var one_minus_theta = 1 - theta;
            var theta_per_cluster = theta/this.ExpectedBiClusterCount;

            for (int row = 0; row < this.ExpectedBiClusterCount; row++)
                for (int col = 0; col < this.ExpectedBiClusterCount; col++)
                    if(row == col)
                        Smatrix[row, col] = one_minus_theta + theta_per_cluster;
                    else
                        Smatrix[row, col] = theta_per_cluster;
        }
        /// <summary>
        /// S must exist before UpdateStep or DivernegceValue run, since both multiply by it.
        /// </summary>
        protected override void PreProcessing()
        {
            InitializeSmatrix();
        }

        public nsKullbackLeibler(Matrix MatrixData)
            : base(MatrixData, Methods.NonSmooth_KULLBACK_LIEBER)
        {   
            this.Method = Methods.NonSmooth_KULLBACK_LIEBER;
        }
    }
}
