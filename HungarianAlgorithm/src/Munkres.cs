using MAPCommon;
using System.Collections.Generic;

namespace HungarianAlgorithm
{
    /// <summary>
    /// Multidimensional assignment over a chain of results: the two-dimensional Hungarian step
    /// matches each result with the next one, and the matches are followed from the first result.
    /// </summary>
    public class Munkres : MAP
    {
        private Function Func;

        public Munkres(List<double[,]> CostMatrixes, Function Func) : base(CostMatrixes)
        {
            this.Func = Func;
        }

        /// <summary>
        /// Returns one index tuple (an index per result) for every row of the first result matched along the whole chain
        /// </summary>
        public List<int[]> Run()
        {
            ClassicalHungarian hungarian = new ClassicalHungarian();
            List<int[,]> Assignments = new List<int[,]>();
            foreach (var CostMatrix in TwoDimCostMatrixes)
            {
                hungarian.SetCostMatrix(CostMatrix, Func);
                hungarian.RunMunkres();
                Assignments.Add(hungarian.M);
            }

            List<int[]> Tuples = new List<int[]>();
            for (int i = 0; i < TwoDimCostMatrixes[0].GetLength(0); i++)
            {
                int[] Tuple = new int[NumOfDimensions];
                Tuple[0] = i;
                int d = 0;
                for (; d < Assignments.Count; d++)
                {
                    Tuple[d + 1] = -1;
                    for (int j = 0; j < Assignments[d].GetLength(1); j++)
                    {
                        if (Assignments[d][Tuple[d], j] == 1)
                            Tuple[d + 1] = j;
                    }
                    if (Tuple[d + 1] < 0)
                        break;
                }
                if (d == Assignments.Count)
                    Tuples.Add(Tuple);
            }
            return Tuples;
        }
    }
}
