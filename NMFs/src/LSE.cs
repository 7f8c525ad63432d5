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
            Hmatrix = (multiplyElem(Hmatrix, (divide(multiply(Wmatrix.T, Vmatrix), (multiply(Wmatrix.T, Wmatrix, Hmatrix)) + 1e-15))));
            Wmatrix = (multiplyElem(Wmatrix,(divide(multiply(Vmatrix,Hmatrix.T), (multiply(Wmatrix, Hmatrix, Hmatrix.T)) + 1e-15))));
        }

        protected override double DivernegceValue()
        {
           return pow((Vmatrix - multiply(Wmatrix, Hmatrix)), 2).Sum();
        }

        protected override void PreProcessing()
        {
        }
    }
}
