// Stands in for the commercial numeric library ILNumerics: the ILMath functions the project calls
// (matrix product, element-wise functions, sums, zeros, logical, sort), on column-major arrays.
using System;
using System.Linq;

namespace ILNumerics
{
    public static class ILMath
    {
        /// <summary>Matrix product.</summary>
        public static ILArray<double> multiply(ILArray<double> A, ILArray<double> B)
        {
            int m = A.Dims[0], k = A.Dims[1], n = B.Dims[1];
            if (A.Dims.Length > 2 || B.Dims.Length > 2 || B.Dims[0] != k)
                throw new ArgumentException("Inner matrix dimensions must agree.");
            double[] ret = new double[m * n];
            for (int j = 0; j < n; j++)
                for (int l = 0; l < k; l++)
                {
                    double b = B.Data[l + j * k];
                    if (b == 0) continue;
                    for (int i = 0; i < m; i++)
                        ret[i + j * m] += A.Data[i + l * m] * b;
                }
            return new ILArray<double>(ret, m, n);
        }

        public static ILArray<double> multiply(ILArray<double> A, ILArray<double> B, ILArray<double> C)
        {
            return multiply(multiply(A, B), C);
        }

        public static ILArray<double> multiplyElem(ILArray<double> A, ILArray<double> B) { return A * B; }

        public static ILArray<double> divide(ILArray<double> A, ILArray<double> B) { return A / B; }

        public static ILArray<double> pow(ILArray<double> A, double exponent) { return A.Map(x => Math.Pow(x, exponent)); }

        public static ILArray<double> log(ILArray<double> A) { return A.Map(Math.Log); }

        public static ILArray<double> log10(ILArray<double> A) { return A.Map(Math.Log10); }

        /// <summary>Sums along dimension dim; dim -1 takes the first non-singleton dimension.</summary>
        public static ILArray<double> sum(ILArray<double> A, int dim)
        {
            if (dim < 0)
                dim = Math.Max(0, Array.FindIndex(A.Dims, d => d != 1));
            int[] dims = (int[])A.Dims.Clone();
            if (dim >= dims.Length)
                return new ILArray<double>((double[])A.Data.Clone(), dims);
            int len = dims[dim];
            int stride = dims.Take(dim).Aggregate(1, (a, d) => a * d);
            dims[dim] = 1;
            double[] ret = new double[ILArray<double>.Count(dims)];
            for (int p = 0; p < A.Data.Length; p++)
                ret[p % stride + p / (stride * len) * stride] += A.Data[p];
            return new ILArray<double>(ret, dims);
        }

        /// <summary>Sum of all elements, as a 1x1 array.</summary>
        public static ILArray<double> sumall(ILArray<double> A) { return A.Data.Sum(); }

        /// <summary>Array of zeros; a single size n gives n x n.</summary>
        public static ILArray<double> zeros(params int[] dims)
        {
            if (dims.Length == 1)
                dims = new[] { dims[0], dims[0] };
            return new ILArray<double>(new double[ILArray<double>.Count(dims)], dims);
        }

        /// <summary>Logical array of the given dimensions from column-major bytes (nonzero is true).</summary>
        public static ILLogical logical(byte[] data, int[] dims)
        {
            return new ILLogical(data.Select(b => b != 0).ToArray(), dims);
        }

        /// <summary>
        /// Sorts A along dimension dim (stable) and writes into Indices, in A's shape, each
        /// element's position along that dimension before sorting.
        /// </summary>
        public static ILArray<double> sort(ILArray<double> A, ILArray<int> Indices, int dim, bool descending)
        {
            int[] dims = A.Dims;
            int len = dim < dims.Length ? dims[dim] : 1;
            int stride = dims.Take(dim).Aggregate(1, (a, d) => a * d);
            double[] ret = new double[A.Data.Length];
            int[] idx = new int[A.Data.Length];
            for (int start = 0; start < A.Data.Length; start++)
            {
                if (start / stride % len != 0) continue;
                var order = Enumerable.Range(0, len);
                order = descending ? order.OrderByDescending(l => A.Data[start + l * stride])
                                   : order.OrderBy(l => A.Data[start + l * stride]);
                int pos = 0;
                foreach (int l in order)
                {
                    ret[start + pos * stride] = A.Data[start + l * stride];
                    idx[start + pos * stride] = l;
                    pos++;
                }
            }
            Indices.Data = idx;
            Indices.Dims = dims;
            return new ILArray<double>(ret, dims);
        }
    }
}
