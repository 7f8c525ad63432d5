/*
 * Solves the multidimensional assignment problem by exhaustive depth-first search. The path holds
 * one index tuple for each first-dimension index in turn, and the indices of every other dimension
 * stay distinct along the path. GoDown extends the path with the lowest free indices, and
 * GoUpAndRight backtracks like an odometer. Run keeps the best complete path found and prunes
 * partial paths only when minimising.
 */
using MAPCommon;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Pierskalla
{
    public class PierskallaMAP : MAP
    {
        public PierskallaMAP(object CostMatrix, int NumOfDimensions) : base(CostMatrix, NumOfDimensions)
        { }

        public PierskallaMAP(List<double[,]> CostMatrixes) : base(CostMatrixes)
        { }

        public List<int[]> Run(Function Func)
        {
            // Root is the current partial path. Its arrays are the same ones GoUpAndRight later
            // changes in place.
            List<int[]> Root = new List<int[]>();
            //Starting point for double-linked list looks
            int[] Cur = new int[NumOfDimensions];
            // GetPathCost recomputes this after every step. While Cur is still pending, the cost
            // does not yet include Cur.
            double CurCost = 0;

            double? BestCost = null;
            List<int[]> BestPath = new List<int[]>();

            bool End = false;

            while (!End)
            {
                if (Cur != null)
                {
                    // Pruning happens only when minimising, and only after a complete path has
                    // been seen. If the partial path already costs more than the best, Cur is
                    // dropped and the last tuple in Root is advanced instead.
                    if (Func == Function.Min && BestCost != null && CheckCostGrad(Func, CurCost, (double)BestCost))
                    {
                        Cur = GoUpAndRight(Cur, ref Root);
                        if (Cur == null)
                            End = true;
                    }
                    else
                    {
                        Root.Add(Cur);
                        // GoDown returns null once Root holds the tuple for the last
                        // first-dimension index, which marks a complete path.
                        Cur = GoDown(Cur, Root);
                    }
                }
                else
                {
                    //Found solution
                    if (BestCost == null)
                    {
                        BestCost = CurCost;
                        BestPath = CopyPath(Root);
                    }
                    else
                    {
                        // CheckCostGrad is false for a better path. When minimising, an equal-cost
                        // path replaces the stored one; when maximising, the earlier of two equal
                        // paths is kept.
                        if (!CheckCostGrad(Func, CurCost, (double)BestCost))
                        {
                            BestCost = CurCost;
                            BestPath = CopyPath(Root);
                        }
                    }

                    Cur = GoUpAndRight(Root.Last(), ref Root);
                    if (Cur == null)
                        End = true;
                }

                CurCost = GetPathCost(Root);
            }
            return BestPath;
        }

        /// <summary>
        /// Check what function you are trying to find
        /// </summary>
        /// <param name="func">Function what you are trying to find</param>
        /// <returns>True for GoUpAndRight, False for keep going down</returns>
        public bool CheckCostGrad(Function func, double CurrentCost, double BestCost)
        {
            bool HigherCost = false;
            if (BestCost < CurrentCost)
            {
                HigherCost = true;
            }
            else
            {
                HigherCost = false;
            }

            // True means the current cost is worse than the best: above it when minimising, at or
            // below it when maximising. Any other Function value is treated like Min.
            switch (func)
            {
                case Function.Min: return HigherCost;
                case Function.Max: return !HigherCost;
                default: return HigherCost;
            }
        }

        //Functions for manipulate nodes - Chain looks

        private List<int[]> CopyPath(List<int[]> RootInd)
        {
            // Copies each tuple into a new array, so that a stored best path is unaffected when
            // the search later changes the original arrays.
            List<int[]> tmp = new List<int[]>();

            foreach (var items in RootInd)
            {
                List<int> tmpItem = new List<int>();
                foreach (var item in items)
                    tmpItem.Add(item);
                tmp.Add(tmpItem.ToArray());
            }
            return tmp;
        }

        /// <summary>
        /// Pops the last tuple and advances dimensions 1 and up, last first, skipping indices that
        /// the rest of the path already uses; dimension 0 never changes. A dimension that runs out
        /// becomes -1 and carries over to the one before it. Example with three dimensions of
        /// length 3 and rest of path [0,1,0]: [1,0,2] cannot raise index 2, so that becomes -1;
        /// index 1 goes from 0 to 1 (used) to 2; index 2 is then refilled with its lowest free
        /// value 1, giving [1,2,1].
        /// </summary>
        private int[] GoUpAndRight(int[] Ind, ref List<int[]> RootInd)
        {
            int[] NextStep = null;
            bool Found = false;
            int[] Items = null;

            while (!Found)
            {
                if (RootInd.Count > 0)
                {
                    Items = RootInd.Last();
                    RootInd.RemoveAt(RootInd.Count - 1);
                }
                else
                    return null;

                for (int i = (NumOfDimensions - 1); i > 0; i--)
                {
                    List<int> tmp = new List<int>();
                    foreach (var item in RootInd)
                    {
                        tmp.Add(item[i]);
                    }

                    int LenOfDimension = GetDimensionLenght(i);
                    bool AllFull = true;
                    while (Items[i] < (LenOfDimension - 1))
                    {
                        Items[i]++;
                        if (!tmp.Contains(Items[i]))
                        {
                            AllFull = false;
                            break;
                        }
                    }
                    if (!AllFull)
                        break;
                    Items[i] = -1;
                }

                // If every dimension carried over, this tuple has no untried combination left. The
                // loop then pops the tuple above it and advances that one, and an empty path gives
                // null.
                for (int i = 1; i < NumOfDimensions; i++)
                {
                    if (Items[i] >= 0)
                        Found = true;
                }

                if (Found)
                {
                    for (int i = 1; i < NumOfDimensions; i++)
                    {
                        if (Items[i] < 0)
                        {
                            List<int> tmp = new List<int>();
                            foreach (var item in RootInd)
                                tmp.Add(item[i]);

                            int LenOfDimension = GetDimensionLenght(i);
                            for (int j = 0; j < LenOfDimension; j++)
                            {
                                if (!tmp.Contains(j))
                                {
                                    Items[i] = j;
                                    break;
                                }
                            }
                        }
                    }
                    NextStep = Items;
                }
            }
            return NextStep;
        }

        /// <summary>
        /// Builds the tuple for the next first-dimension index, taking in each other dimension the
        /// lowest index the path has not used. It returns null when Ind already holds the last
        /// first-dimension index.
        /// </summary>
        private int[] GoDown(int[] Ind, List<int[]> RootInd)
        {
            int[] NextStep = null;
            int LenOfFirstDimension = GetDimensionLenght(0);

            if (Ind[0] < (LenOfFirstDimension - 1))
            {
                NextStep = new int[NumOfDimensions];
                NextStep[0] = Ind[0] + 1;


                for (int i = (NumOfDimensions - 1); i > 0; i--)
                {
                    List<int> tmp = new List<int>();

                    foreach (var item in RootInd)
                    {
                        tmp.Add(item[i]);
                    }

                    int LenOfDimension = GetDimensionLenght(i);
                    for (int j = 0; j < LenOfDimension; j++)
                    {
                        if (!tmp.Contains(j))
                        {
                            NextStep[i] = j;
                            break;
                        }
                    }
                }
            }
            return NextStep;
        }
    }
}
