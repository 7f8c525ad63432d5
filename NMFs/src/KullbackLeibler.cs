/*
 * Fits non-negative factors W and H so their product approximates V under Kullback–Leibler
 * divergence. Each update step revises the rows of H, then the columns of W, then rescales W's
 * columns, and the divergence method reads the same matrices to report the fit.
 */
namespace NMFs
{
    using ILNumerics;
    using BiClusteringCommon;
    using System;
    using System.Linq;

    [Serializable]
    public class KullbackLeibler : NMF
    {
        public KullbackLeibler(Matrix MatrixData)
            : base(MatrixData, Methods.KULLBACK_LIEBER)
        {
            this.Method = Methods.KULLBACK_LIEBER;
        }

        protected override void UpdateStep()
        {
            // WH is computed once here, so every row of H in this loop is updated against the
            // product from before the loop.
            ILArray<double> WH = ILMath.multiply(Wmatrix, Hmatrix);
            for (int ki = 0; ki < ExpectedBiClusterCount; ki++)
            {
                ILArray<double> WTV = ILMath.multiply((Wmatrix[":;" + ki]).T,
                        (Vmatrix / (WH + 1E-15)));
                Hmatrix[ki + ";:"] = Hmatrix[ki + ";:"] *
                    (WTV / (ILMath.sum(Wmatrix[":;" + ki], -1) + 1E-15));
            }
            // Recomputed so that the W updates use the new H.
            WH = ILMath.multiply(Wmatrix, Hmatrix);
            for (int ki = 0; ki < ExpectedBiClusterCount; ki++)
            {
                ILArray<double> VHT = ILMath.multiply(Hmatrix[ki + ";:"],
                        (Vmatrix / (WH + 1E-15)).T);
                Wmatrix[":;" + ki] =  Wmatrix[":;" + ki] *
                    (VHT / (ILMath.sum(Hmatrix[ki + ";:"], -1) + 1E-15));
            }

            // Each column of W is divided by its own sum, so it totals one, while H is not
            // rescaled.
            ILArray<double>   sum = ILMath.sum(Wmatrix, 0);
            Wmatrix = Wmatrix / sum;
        }
        
        protected override double DivernegceValue()
        {
            ILArray<double> WH = ILMath.multiply(Wmatrix, Hmatrix);

            // The 1E-15 inside the log keeps it finite where V is zero, and that term is then
            // multiplied by zero.
            ILArray<double> divergence = 
                        ILMath.sum(Vmatrix * 
                        ILMath.log( Vmatrix / (WH + 1E-15) + 1E-15) 
                        - Vmatrix + WH, -1);

            return divergence.AsEnumerable().Sum();
        }


        protected override void PreProcessing()
        {
        }

        ~KullbackLeibler() { }
    }
}
