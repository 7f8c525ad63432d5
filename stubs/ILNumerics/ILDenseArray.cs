// Stands in for the commercial numeric library ILNumerics: the shared storage of its arrays
// (column-major, at least two dimensions), string and number indexing, element-wise broadcasting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ILNumerics
{
    /// <summary>Dimensions of an array; a dimension past the last one has length 1.</summary>
    [Serializable]
    public class ILSize
    {
        private readonly int[] dims;

        internal ILSize(int[] dims) { this.dims = dims; }

        public int this[int d] { get { return d < dims.Length ? dims[d] : 1; } }
    }

    [Serializable]
    public abstract class ILDenseArray<T> : IEnumerable<T>
    {
        internal T[] Data;
        internal int[] Dims;

        protected ILDenseArray(T[] data, int[] dims)
        {
            Data = data;
            Dims = Normalize(dims);
        }

        public ILSize Size { get { return new ILSize(Dims); } }

        /// <summary>
        /// This stub's Dispose does nothing, whereas ILNumerics returns an array's storage to its
        /// memory pool when the array is disposed.
        /// </summary>
        public void Dispose() { }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Data).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override bool Equals(object obj)
        {
            var other = obj as ILDenseArray<T>;
            return other != null && Dims.SequenceEqual(other.Dims) && Data.SequenceEqual(other.Data);
        }

        public override int GetHashCode()
        {
            int h = Dims.Aggregate(17, (a, d) => a * 31 + d);
            foreach (var item in Data)
                h = h * 31 + EqualityComparer<T>.Default.GetHashCode(item);
            return h;
        }

        /// <summary>At least two dimensions; trailing singleton dimensions past the second dropped.</summary>
        internal static int[] Normalize(int[] dims)
        {
            int len = dims.Length;
            while (len > 2 && dims[len - 1] == 1)
                len--;
            int[] ret = new int[Math.Max(len, 2)];
            for (int i = 0; i < ret.Length; i++)
                ret[i] = i < len ? dims[i] : 1;
            return ret;
        }

        internal static int Count(int[] dims)
        {
            return dims.Aggregate(1, (a, d) => a * d);
        }

        internal static bool IsVector(int[] dims)
        {
            return dims.Count(d => d != 1) <= 1;
        }

        /// <summary>
        /// Dimensions seen by an index with the given number of parts: padded with 1, or with the
        /// trailing dimensions folded into the last part.
        /// </summary>
        private int[] Working(int parts)
        {
            int[] ret = new int[parts];
            for (int d = 0; d < parts; d++)
                ret[d] = d < Dims.Length ? Dims[d] : 1;
            for (int d = parts; d < Dims.Length; d++)
                ret[parts - 1] *= Dims[d];
            return ret;
        }

        /// <summary>Parses "a;b;c" where each part is ":" or comma-separated numbers and inclusive ranges a:b.</summary>
        internal int[][] Parse(string index)
        {
            string[] parts = index.Split(';');
            int[] dims = Working(parts.Length);
            int[][] ret = new int[parts.Length][];
            for (int d = 0; d < parts.Length; d++)
            {
                string part = parts[d].Trim();
                if (part == ":")
                {
                    ret[d] = Enumerable.Range(0, dims[d]).ToArray();
                    continue;
                }
                var list = new List<int>();
                foreach (string item in part.Split(','))
                {
                    string[] range = item.Split(':');
                    // Each bound goes through int.Parse, so an "end" part, which ILNumerics string
                    // indexing accepts, throws a FormatException in this stub.
                    int a = int.Parse(range[0].Trim());
                    int b = range.Length > 1 ? int.Parse(range[1].Trim()) : a;
                    for (int i = a; i <= b; i++)
                        list.Add(i);
                }
                ret[d] = list.ToArray();
            }
            return ret;
        }

        /// <summary>Linear positions selected by the per-dimension indices, in column-major order.</summary>
        internal int[] Positions(int[][] index, out int[] resultDims)
        {
            int[] dims = Working(index.Length);
            resultDims = index.Select(i => i.Length).ToArray();
            int[] ret = new int[Count(resultDims)];
            int[] sub = new int[index.Length];
            for (int p = 0; p < ret.Length; p++)
            {
                int pos = 0, stride = 1;
                for (int d = 0; d < index.Length; d++)
                {
                    int i = index[d][sub[d]];
                    if (i < 0 || i >= dims[d])
                        throw new IndexOutOfRangeException($"Index {i} out of range in dimension {d}.");
                    pos += i * stride;
                    stride *= dims[d];
                }
                ret[p] = pos;
                for (int d = 0; d < index.Length && ++sub[d] == resultDims[d]; d++)
                    sub[d] = 0;
            }
            return ret;
        }

        internal static int[][] Single(int[] index)
        {
            return index.Select(i => new[] { i }).ToArray();
        }

        internal T[] Get(int[][] index, out int[] dims)
        {
            return Positions(index, out dims).Select(p => Data[p]).ToArray();
        }

        /// <summary>Assigns the values (column-major) or one value to every selected element.</summary>
        internal void Set(int[][] index, T[] values)
        {
            int[] dims;
            int[] positions = Positions(index, out dims);
            if (values.Length != 1 && values.Length != positions.Length)
                throw new ArgumentException("Size mismatch in assignment.");
            for (int p = 0; p < positions.Length; p++)
                Data[positions[p]] = values[values.Length == 1 ? 0 : p];
        }

        /// <summary>
        /// Applies f element-wise: with a scalar, between arrays of one size, between two vectors
        /// of the same length (in the left shape), or spreading a singleton dimension.
        /// </summary>
        internal static R[] Broadcast<R>(ILDenseArray<T> a, ILDenseArray<T> b, Func<T, T, R> f, out int[] dims)
        {
            if (a.Data.Length == 1)
            {
                dims = b.Dims;
                return b.Data.Select(y => f(a.Data[0], y)).ToArray();
            }
            if (b.Data.Length == 1 || a.Dims.SequenceEqual(b.Dims)
                || (a.Data.Length == b.Data.Length && IsVector(a.Dims) && IsVector(b.Dims)))
            {
                dims = a.Dims;
                return a.Data.Select((x, i) => f(x, b.Data[b.Data.Length == 1 ? 0 : i])).ToArray();
            }
            int n = Math.Max(a.Dims.Length, b.Dims.Length);
            int[] da = new int[n], db = new int[n];
            dims = new int[n];
            for (int d = 0; d < n; d++)
            {
                da[d] = d < a.Dims.Length ? a.Dims[d] : 1;
                db[d] = d < b.Dims.Length ? b.Dims[d] : 1;
                if (da[d] != db[d] && da[d] != 1 && db[d] != 1)
                    throw new ArgumentException("Non-conformable arrays.");
                dims[d] = Math.Max(da[d], db[d]);
            }
            R[] ret = new R[Count(dims)];
            int[] sub = new int[n];
            for (int p = 0; p < ret.Length; p++)
            {
                int pa = 0, pb = 0, sa = 1, sb = 1;
                for (int d = 0; d < n; d++)
                {
                    pa += (da[d] == 1 ? 0 : sub[d]) * sa;
                    pb += (db[d] == 1 ? 0 : sub[d]) * sb;
                    sa *= da[d];
                    sb *= db[d];
                }
                ret[p] = f(a.Data[pa], b.Data[pb]);
                for (int d = 0; d < n && ++sub[d] == dims[d]; d++)
                    sub[d] = 0;
            }
            return ret;
        }
    }
}
