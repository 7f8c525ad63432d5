/*
 * Non-negative factorization by multiplicative least-squares updates. UpdateStep updates Hmatrix
 * first and then Wmatrix using the new Hmatrix; DivernegceValue returns the summed squared
 * residual of Vmatrix minus Wmatrix times Hmatrix.
 */
using System;
using BiClusteringCommon;
using ILNumerics;
using static ILNumerics.ILMath;
using System.Linq;

namespace NMFs
{
    [Serializable]
    public class LSE : NMF
    {
        public LSE(Matrix MatrixData):base(MatrixData, Methods.LEAST_SQUARE_ERROR)
        {
            Method=Methods.LEAST_SQUARE_ERROR;
        }

       

        protected override void UpdateStep()
        {
            // Adding 1e-15 keeps every denominator nonzero. Entries that start non-negative stay
            // non-negative.
            Hmatrix = (multiplyElem((ILArray<double>)Hmatrix, (divide(multiply((ILArray<double>)Wmatrix.T, (ILArray<double>)Vmatrix), (multiply((ILArray<double>)Wmatrix.T, Wmatrix, Hmatrix)) + 1e-15))));
            Wmatrix = (multiplyElem((ILArray<double>)Wmatrix,(divide(multiply((ILArray<double>)Vmatrix,(ILArray<double>)Hmatrix.T), (multiply((ILArray<double>)Wmatrix, Hmatrix, (ILArray<double>)Hmatrix.T)) + 1e-15))));
        }

        protected override double DivernegceValue()
        {
           return pow((ILArray<double>)((ILArray<double>)Vmatrix - multiply((ILArray<double>)Wmatrix, (ILArray<double>)Hmatrix)), 2).Sum();
        }

        protected override void PreProcessing()
        {
        }
    }
}
