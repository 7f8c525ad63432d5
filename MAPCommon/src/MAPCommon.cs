/*
 * Stores an N-dimensional cost table as nested object[] arrays whose innermost level is double[],
 * and reads costs from it by index tuples. The table is either passed in already nested and
 * checked for shape by ValidateCostMatrix, or built from a list of 2D matrices:
 * CreateEmptyCostMatrix allocates a zeroed hypercube, and FullCostMatrix recursively walks each
 * chain of indexes within the matrices' bounds, summing one entry per matrix and writing the total
 * through SetCost. GetCost, SetCost and GetDimensionLenght descend the nesting the same way, one
 * level per index, and rely on NumOfDimensions matching the depth. GetPathCost adds up GetCost
 * over several index tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MAPCommon
{
    public enum Function { Min = 0, Max }
    public enum Mode { TwoDimensional = 0, Generalized}
    public class MAP
    {
        /// <summary>
        /// Expected shape: NumOfDimensions levels deep, object[] at every level except the last,
        /// which is double[].
        /// </summary>
        protected object CostMatrix;
        /// <summary>
        /// Set only by the list constructor; stays null when the table is passed in directly.
        /// </summary>
        protected List<double[,]> TwoDimCostMatrixes;
        protected int NumOfDimensions;

        /// <summary>
        /// Stores the given nested table, then rejects fewer than two dimensions or a nesting whose
        /// levels are not the expected array types; any failure is rethrown as a plain Exception
        /// whose message includes the dimension count.
        /// </summary>
        public MAP(object CostMatrix, int NumOfDimensions)
        {
            this.CostMatrix = CostMatrix;
            this.NumOfDimensions = NumOfDimensions;

            if(NumOfDimensions < 2)
            {
                throw new Exception("Error in MAP Constructor. Number of dimenstions cannot be less than 2");
            }
            try
            {
                // The ref here is to the constructor parameter, not the field; validation only
                // reads the nesting.
                if(!ValidateCostMatrix(ref CostMatrix, 0))
                {
                    throw new Exception("Error in MAP Constructor. Wrong ConstMatrix. Did not pass validation");
                }
            }
            catch(Exception e)
            {
                throw new Exception($"Error in MAP Constructor, Dimensions: {NumOfDimensions}, Message: {e.Message}");
            }
        }

        /// <summary>
        /// Builds the table from chained 2D matrices: matrix k links index k to index k+1, so n
        /// matrices give n+1 dimensions. Example: a 2x3 and a 3x2 matrix give a 3x3x3 table where
        /// cell (1,2,0) holds M0[1,2] + M1[2,0].
        /// </summary>
        public MAP(List<double[,]> CostMatrixes)
        {
            int maxRows = CostMatrixes.Max(s => s.GetLength(0));
            int maxCols = CostMatrixes.Max(s => s.GetLength(1));

            NumOfDimensions = CostMatrixes.Count + 1;
            TwoDimCostMatrixes = CostMatrixes;

            // The side of the hypercube is the largest row or column count of any matrix, so every
            // index of every matrix fits; cells that no chain reaches stay 0.
            int size = maxRows;
            if(size < maxCols)
            {
                size = maxCols;
            }

            CreateEmptyCostMatrix(ref CostMatrix, NumOfDimensions, size); //pravimo praznu tabelu

            int Dim = 0;
            double Value = 0;
            int[] Indexes = new int[NumOfDimensions];
            if (NumOfDimensions < 2)
            {
                throw new Exception("Error in MAP Constructor. Number of dimenstions cannot be less than 2");
            }
            FullCostMatrix(Dim, Indexes, Value);
        }

        /// <summary>
        /// Depth-first over dimensions, carrying the index tuple and the running sum. Dim 0 picks
        /// both row and column of the first matrix; each later Dim fixes the next index by choosing
        /// a column of matrix Dim; at Dim == NumOfDimensions - 1 the finished tuple is written. The
        /// tuple is cloned before each change so sibling branches do not share one array.
        /// </summary>
        private void FullCostMatrix(int Dim, int[] Indexes, double Value)
        {
            if (Dim == 0)
            {
                for (int i = 0; i < TwoDimCostMatrixes[Dim].GetLength(0); i++)
                {
                    for (int j = 0; j < TwoDimCostMatrixes[Dim].GetLength(1); j++)
                    {
                        int[] TempIndexes = (int [])Indexes.Clone();
                        TempIndexes[Dim + 0] = i;
                        TempIndexes[Dim + 1] = j;

                        double TempValue = Value + TwoDimCostMatrixes[Dim][i, j];
                        FullCostMatrix(Dim + 1, TempIndexes, TempValue);
                    }
                }
            }
            else if (Dim < NumOfDimensions - 1)
            {
                for (int i = 0; i < TwoDimCostMatrixes[Dim].GetLength(1); i++)
                {
                    int[] TempIndexes = (int[])Indexes.Clone();
                    TempIndexes[Dim + 1] = i;
                    // The row comes from the index chosen by the previous matrix's column, which
                    // is what chains the matrices together.
                    double TempValue = Value + TwoDimCostMatrixes[Dim][TempIndexes[Dim], i];
                    FullCostMatrix(Dim + 1, TempIndexes, TempValue);
                }
            }
            else //doslo se do kraja treba upisati i sabrati jednake premove
            {
                SetCost(Indexes, Value);
            }
        }

        /// <summary>
        /// Descends the nested table like GetCost and overwrites one leaf entry; any lookup
        /// failure, including an index past an array's length or a missing leaf, is rethrown
        /// wrapped with the tuple length.
        /// </summary>
        private void SetCost(int[] Indexes, double Value)
        {
            try
            {
                if(Indexes == null)
                {
                    throw new Exception("Error in method GetCost. Index array cannot be null");
                }
                if (NumOfDimensions != Indexes.Length)
                {
                    throw new Exception($"Error in method GetCost. Wrong number of dimensions. Indexes Lenght: {Indexes.Length}, Dimensions: {NumOfDimensions}");
                }

                int i = 0;
                object[] TempCostMatrix = (object[])CostMatrix;

                double[] LastArray = null;

                for (; i < Indexes.Length - 1; i++)
                {
                    // While more than two indexes remain the next level is another object[]; the
                    // second-to-last index selects the double[] leaf and the last index selects
                    // the entry.
                    if (Indexes.Length - i > 2)
                    {
                        TempCostMatrix = TempCostMatrix[Indexes[i]] as object[];
                    }
                    else
                    {
                        LastArray = TempCostMatrix[Indexes[i]] as double[];
                    }
                }

                LastArray[Indexes[i]] = Value;
            }
            catch (Exception e)
            {
                throw new Exception($"Error in method GetCost. Indexes Lenght: {Indexes?.Length}, Dimensions: {NumOfDimensions}, Message: {e.Message}");
            }
        }

        /// <summary>
        /// Allocates Size slots per level: object[] while DimNum &gt; 1 and a zero-filled double[]
        /// at DimNum 1, so DimNum N yields Size^N leaf values.
        /// </summary>
        private void CreateEmptyCostMatrix(ref object CostMatrix, int DimNum, int Size)
        {
            if (DimNum > 1)
            {
                CostMatrix = new System.Object[Size];
                object[] Matrix = CostMatrix as object[];

                for (int i = 0; i < Size; i++)
                {
                    // Passing the array element by ref lets the recursive call store the new
                    // sub-array directly into that slot.
                    CreateEmptyCostMatrix(ref Matrix[i], DimNum - 1, Size);
                }
            }
            else
            {
                CostMatrix = new double[Size];
                double[] Matrix = CostMatrix as double[];

                for (int i = 0; i < Size; i++)
                {
                    Matrix[i] = 0.0;
                }
            }
        }

        /// <summary>
        /// Checks only the types of the nesting, not that lengths agree: levels before
        /// NumOfDimensions - 1 must be object[] and the last must be double[]. A wrong type gives
        /// null from as, the next access throws, and the catch turns that into false; empty arrays
        /// pass. Recursion stops at the first failing child.
        /// </summary>
        private bool ValidateCostMatrix(ref object TmpCostMatrix, int Level)
        {
            bool ValidationResult = true;

            try
            {
                if (NumOfDimensions == Level + 1) //ako je na poslednjem nivou
                {
                    double[] LastArray = TmpCostMatrix as double[]; //proverimo da li updaje double niz
                    
                    foreach (var item in LastArray)
                    {
                        if(!(item is double))
                        {
                            return false;
                        }
                    }
                }
                else //onda je razlicito od last array i proveri da li je object
                {
                    object[] ObjArr = TmpCostMatrix as object[];
                    for( int i = 0; i < ObjArr.Length; i++)
                    {
                        if(ObjArr != null)
                        {
                            ValidationResult = ValidateCostMatrix(ref ObjArr[i], Level+1); //idemo dublje
                        }
                        else
                        {
                            return false;
                        }
                        if(!ValidationResult)
                        {
                            return ValidationResult;
                        }
                    }
                }                
            }
            catch
            {
                ValidationResult = false;
            }
            return ValidationResult;
        }

        public double GetCost(int[] Indexes)
        {
            double Cost = 0;

            try
            {
                if (Indexes == null)
                {
                    throw new Exception("Error in method GetCost. Index array cannot be null");
                }
                if (NumOfDimensions != Indexes.Length)
                {
                    throw new Exception($"Error in method GetCost. Wrong number of dimensions. Indexes Lenght: {Indexes.Length}, Dimensions: {NumOfDimensions}");
                }

                int i = 0;
                object[] TempCostMatrix = (object[])CostMatrix;

                double[] LastArray = null;

                // With three indexes (a,b,c): i=0 descends to the object[] at a, i=1 takes the
                // double[] at b, and c then reads the entry.
                for (; i < Indexes.Length - 1; i++)
                {
                    if (Indexes.Length - i > 2)
                    {
                        TempCostMatrix = TempCostMatrix[Indexes[i]] as object[];
                    }
                    else
                    {
                        LastArray = TempCostMatrix[Indexes[i]] as double[];
                    }
                }

                Cost = LastArray[Indexes[i]];
            }
            catch (Exception e)
            {
                throw new Exception($"Error in method GetCost. Indexes Lenght: {Indexes?.Length}, Dimensions: {NumOfDimensions}, Message: {e.Message}");
            }

            return Cost;
        }

        /// <summary>
        /// Walks down through element 0 of each level and returns that level's length when d
        /// matches; for d = NumOfDimensions - 1, or any d no level matches, it returns the first
        /// leaf's length. Only first elements are measured, so the result describes other branches
        /// only when the table is uniform, as the list constructor builds it.
        /// </summary>
        public int GetDimensionLenght(int d)
        {
            int i = 0;
            object[] TempCostMatrix = (object[])CostMatrix;

            double[] LastArray = null;

            for (; i < NumOfDimensions - 1; i++)
            {
                if(d == i)
                {
                    return TempCostMatrix.Length;
                }
                if (NumOfDimensions - i > 2)
                {
                    TempCostMatrix = TempCostMatrix[0] as object[];
                }
                else
                {
                    LastArray = TempCostMatrix[0] as double[];
                }
            }
            return LastArray.Length;
        }


        /// <summary>
        /// Sums GetCost over each index tuple; an empty list gives 0 and any invalid tuple throws
        /// from GetCost.
        /// </summary>
        public double GetPathCost(List<int[]> RootInd)
        {
            double PathCost = 0;
            foreach(var Index in RootInd)
            {
                PathCost += GetCost(Index);
            }
            return PathCost;
        }
    }
}
