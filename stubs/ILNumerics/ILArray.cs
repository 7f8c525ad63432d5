// Stands in for the commercial numeric library ILNumerics: its n-dimensional array ILArray<T>.
// A scalar converts to a 1x1 array, T[] to a column vector, T[,] to an array with its dimensions
// reversed (the matrix arrives transposed). Arithmetic is on double arrays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ILNumerics
{
    [Serializable]
    public class ILArray<ElementType> : ILDenseArray<ElementType>
    {
        internal ILArray(ElementType[] data, params int[] dims) : base(data, dims) { }

        public static implicit operator ILArray<ElementType>(ElementType scalar)
        {
            return new ILArray<ElementType>(new[] { scalar }, 1, 1);
        }

        public static implicit operator ILArray<ElementType>(ElementType[] data)
        {
            return data == null ? null : new ILArray<ElementType>((ElementType[])data.Clone(), data.Length, 1);
        }

        public static implicit operator ILArray<ElementType>(ElementType[,] data)
        {
            return data == null ? null : new ILArray<ElementType>(data.Cast<ElementType>().ToArray(), data.GetLength(1), data.GetLength(0));
        }

        public ILArray<ElementType> this[params int[] index]
        {
            get { int[] dims; return new ILArray<ElementType>(Get(Single(index), out dims), dims); }
            set { Set(Single(index), value.Data); }
        }

        public ILArray<ElementType> this[string index]
        {
            get { int[] dims; return new ILArray<ElementType>(Get(Parse(index), out dims), dims); }
            set { Set(Parse(index), value.Data); }
        }

        /// <summary>Transpose of a matrix.</summary>
        public ILArray<ElementType> T
        {
            get
            {
                if (Dims.Length > 2)
                    throw new InvalidOperationException("Transpose needs a matrix.");
                int rows = Dims[0], cols = Dims[1];
                ElementType[] ret = new ElementType[Data.Length];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        ret[j + i * cols] = Data[i + j * rows];
                return new ILArray<ElementType>(ret, cols, rows);
            }
        }

        /// <summary>The element at the given subscripts (the first element without any).</summary>
        public ElementType GetValue(params int[] index)
        {
            int[] dims;
            return index.Length == 0 ? Data[0] : Get(Single(index), out dims)[0];
        }

        public ILArray<ElementType> Reshape(params int[] dims)
        {
            if (Count(dims) != Data.Length)
                throw new ArgumentException("Reshape must keep the number of elements.");
            return new ILArray<ElementType>((ElementType[])Data.Clone(), dims);
        }

        internal ILArray<ElementType> Map(Func<ElementType, ElementType> f)
        {
            return new ILArray<ElementType>(Data.Select(f).ToArray(), Dims);
        }

        private static ILArray<ElementType> Apply(ILArray<ElementType> a, ILArray<ElementType> b, Func<double, double, double> f)
        {
            int[] dims;
            // Only double elements work here: for any other element type this cast throws
            // InvalidCastException at run time, whereas ILNumerics itself does arithmetic on its
            // other numeric element types as well.
            var g = (Func<ElementType, ElementType, ElementType>)(object)f;
            return new ILArray<ElementType>(Broadcast(a, b, g, out dims), dims);
        }

        private static ILRetLogical Compare(ILArray<ElementType> a, ILArray<ElementType> b, Func<int, bool> f)
        {
            int[] dims;
            var data = Broadcast(a, b, (x, y) => f(Comparer<ElementType>.Default.Compare(x, y)), out dims);
            return new ILRetLogical(data, dims);
        }

        public static ILArray<ElementType> operator +(ILArray<ElementType> a, ILArray<ElementType> b) { return Apply(a, b, (x, y) => x + y); }
        public static ILArray<ElementType> operator -(ILArray<ElementType> a, ILArray<ElementType> b) { return Apply(a, b, (x, y) => x - y); }
        public static ILArray<ElementType> operator *(ILArray<ElementType> a, ILArray<ElementType> b) { return Apply(a, b, (x, y) => x * y); }
        public static ILArray<ElementType> operator /(ILArray<ElementType> a, ILArray<ElementType> b) { return Apply(a, b, (x, y) => x / y); }
        public static ILRetLogical operator >(ILArray<ElementType> a, ILArray<ElementType> b) { return Compare(a, b, c => c > 0); }
        public static ILRetLogical operator <(ILArray<ElementType> a, ILArray<ElementType> b) { return Compare(a, b, c => c < 0); }
    }
}
