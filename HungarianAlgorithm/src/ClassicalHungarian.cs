using MAPCommon;
using System;

namespace HungarianAlgorithm
{
    /// <summary>
    /// Two-dimensional assignment problem (Hungarian method). A rectangular cost matrix is padded
    /// with zero costs to a square one; M and C_orig keep the original dimensions.
    /// </summary>
    public class ClassicalHungarian
    {
        /// <summary>
        /// The cost matrix as it was given
        /// </summary>
        public double[,] C_orig { get; private set; }

        /// <summary>
        /// The optimal assignment: M[i, j] is 1 where row i is assigned column j
        /// </summary>
        public int[,] M { get; private set; }

        private Function Func;

        public void SetCostMatrix(double[,] CostMatrix, Function Func)
        {
            C_orig = (double[,])CostMatrix.Clone();
            M = new int[CostMatrix.GetLength(0), CostMatrix.GetLength(1)];
            this.Func = Func;
        }

        /// <summary>
        /// Finds the assignment that minimises (Function.Min) or maximises (Function.Max) the sum of costs
        /// </summary>
        /// <returns>The average of the original costs over the assigned pairs, null for an empty matrix</returns>
        public double? RunMunkres()
        {
            int rows = C_orig.GetLength(0);
            int cols = C_orig.GetLength(1);
            M = new int[rows, cols];
            if (rows == 0 || cols == 0)
                return null;

            int n = Math.Max(rows, cols);
            double[,] C = new double[n + 1, n + 1];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    C[i + 1, j + 1] = Func == Function.Max ? -C_orig[i, j] : C_orig[i, j];

            // Row and column potentials; Assigned[j] is the row assigned to column j (1-based, 0 for none)
            double[] u = new double[n + 1], v = new double[n + 1];
            int[] Assigned = new int[n + 1], way = new int[n + 1];
            for (int i = 1; i <= n; i++)
            {
                Assigned[0] = i;
                int j0 = 0;
                double[] minv = new double[n + 1];
                bool[] used = new bool[n + 1];
                for (int j = 0; j <= n; j++)
                    minv[j] = double.PositiveInfinity;
                do
                {
                    used[j0] = true;
                    int i0 = Assigned[j0], j1 = 0;
                    double delta = double.PositiveInfinity;
                    for (int j = 1; j <= n; j++)
                    {
                        if (used[j])
                            continue;
                        double cur = C[i0, j] - u[i0] - v[j];
                        if (cur < minv[j])
                        {
                            minv[j] = cur;
                            way[j] = j0;
                        }
                        if (minv[j] < delta)
                        {
                            delta = minv[j];
                            j1 = j;
                        }
                    }
                    for (int j = 0; j <= n; j++)
                    {
                        if (used[j])
                        {
                            u[Assigned[j]] += delta;
                            v[j] -= delta;
                        }
                        else
                            minv[j] -= delta;
                    }
                    j0 = j1;
                } while (Assigned[j0] != 0);
                do
                {
                    int j1 = way[j0];
                    Assigned[j0] = Assigned[j1];
                    j0 = j1;
                } while (j0 != 0);
            }

            double sum = 0;
            int count = 0;
            for (int j = 1; j <= cols; j++)
            {
                if (Assigned[j] <= rows)
                {
                    M[Assigned[j] - 1, j - 1] = 1;
                    sum += C_orig[Assigned[j] - 1, j - 1];
                    count++;
                }
            }
            return sum / count;
        }
    }
}
