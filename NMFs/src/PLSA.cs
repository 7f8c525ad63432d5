/*
 * Fits two factor matrices to the data by expectation-maximization. PreProcessing rescales the
 * data once, then allocates the per-aspect share array and takes the column totals of the rescaled
 * data. Each UpdateStep runs E_step, which splits every cell of Wmatrix times Hmatrix among the
 * aspects, and then M_step, which re-estimates each aspect's column of Wmatrix and row of Hmatrix
 * from those shares.
 */
using System;
using System.Linq;

using ILNumerics;
using BiClusteringCommon;

namespace NMFs
{
    [Serializable]
    public class PLSA : NMF
    {
        /// <summary>
        /// For each of ExpectedBiClusterCount aspects, holds a p-by-n slice with that aspect's
        /// share of every cell; E_step writes it and M_step reads it.
        /// </summary>
        ILArray<Double> AspectDocWord;
        ILArray<Double> NumberWords;

        /// <summary>
        /// Stops repeated PreProcessing calls from rescaling the data twice.
        /// </summary>
        bool IsNormalized;

        public PLSA(Matrix MatrixData) : base(MatrixData, Methods.PLSA)
        {

        }

        void InitializatePLSA()
        {
            AspectDocWord = ILMath.zeros(ExpectedBiClusterCount, p, n);
            NumberWords = ILMath.sum(Vmatrix, 0).T; // sum of each columns
        }

        void E_step()
        {
            // The 1e-15 term keeps zero products from dividing by zero, so for each cell the
            // aspect shares sum to about one.
            ILArray<Double> DivisionTerm = ILMath.multiply(Wmatrix, Hmatrix) + 1e-15;
            for (int k = 0; k < ExpectedBiClusterCount; k++)
            {
                AspectDocWord[k + ";:;:"] = ILMath.divide(ILMath.multiply(Wmatrix[":;" + k], Hmatrix[k + ";:"]), DivisionTerm);
            }
        }

        void M_step()
        {
            ILArray<Double> AspectShare = ILMath.zeros(p, n);
            ILArray<Double> WeightedTotal = ILMath.zeros(1);

            for (int k = 0; k < ExpectedBiClusterCount; k++)
            {
                AspectShare = AspectDocWord[k + ";:;:"].Reshape(p, n);
                WeightedTotal = ILMath.sumall(Vmatrix * AspectShare) + 1e-15;
                // Row sums of the weighted data divided by their total, so the column sums to
                // about one; for example, row sums of 2 and 6 give 0.25 and 0.75.
                Wmatrix[":;" + k] = ILMath.sum(Vmatrix * AspectShare, 1) / WeightedTotal;
                Hmatrix[k + ";:"] = ILMath.sum(Vmatrix * AspectShare, 0) / (NumberWords.T + 1e-15);
            }
        }

        protected override Double DivernegceValue()
        {
            ILArray<Double> TempArray = ILMath.log10(ILMath.multiply(Wmatrix, Hmatrix) + 1e-15);

            return (ILMath.sumall(Vmatrix * TempArray)).Sum();
        }
        void NormaizeDataMatrix()
        {
            double Min = Vmatrix.ToList().Min();
            double Max = Vmatrix.ToList().Max();
            // Maps Min to 0 and Max to 1; for example, with Min 2 and Max 6, the value 4 becomes
            // 0.5.
            Vmatrix = (Vmatrix - Min) / (Max - Min);
            IsNormalized = true;
        }
        protected override void PreProcessing()
        {
            if (!IsNormalized)
                NormaizeDataMatrix();
            InitializatePLSA();
        }

        protected override void UpdateStep()
        {
            E_step();
            M_step();
        }

        ~PLSA() { }
    }
}
