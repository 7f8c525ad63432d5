// Stands in for the commercial numeric library ILNumerics: its logical arrays ILLogical and
// ILRetLogical (the logical result of an indexing or a comparison, usable as bool).
using System;
using System.Linq;

namespace ILNumerics
{
    [Serializable]
    public class ILLogical : ILDenseArray<bool>
    {
        internal ILLogical(bool[] data, params int[] dims) : base(data, dims) { }

        public ILRetLogical this[string index]
        {
            get { int[] dims; return new ILRetLogical(Get(Parse(index), out dims), dims); }
            set { Set(Parse(index), value.Data); }
        }

        /// <summary>Number of true elements.</summary>
        public int NumberNonZero { get { return Data.Count(b => b); } }

        public static implicit operator ILLogical(ILRetLogical a)
        {
            return a == null ? null : new ILLogical(a.Data, a.Dims);
        }
    }

    [Serializable]
    public class ILRetLogical : ILDenseArray<bool>
    {
        internal ILRetLogical(bool[] data, params int[] dims) : base(data, dims) { }

        public static implicit operator ILRetLogical(bool value)
        {
            return new ILRetLogical(new[] { value }, 1, 1);
        }

        /// <summary>True when the array is not empty and all its elements are true.</summary>
        public static implicit operator bool(ILRetLogical a)
        {
            return a.Data.Length > 0 && a.Data.All(b => b);
        }
    }
}
