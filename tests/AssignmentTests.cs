/*
 * Checks the assignment solvers on small fixed matrices: ClassicalHungarian on one square, one
 * wide and one tall matrix in both directions, then Munkres and PierskallaMAP on a chain of three
 * similarity matrices linking four results. Each answer tuple picks one bicluster from every
 * result.
 */
using HungarianAlgorithm;
using MAPCommon;
using Pierskalla;
using System.Collections.Generic;
using Xunit;

public class AssignmentTests
{
    [Fact]
    public void ClassicalHungarianFindsTheBestAssignmentOnSquareAndRectangularMatrices()
    {
        var hungarian = new ClassicalHungarian();
        double[,] square = { { 4, 1, 3 }, { 2, 0, 5 }, { 3, 2, 2 } };

        hungarian.SetCostMatrix(square, Function.Min);
        // The value is the assigned sum divided by the number of pairs: rows 0, 1 and 2 take
        // columns 1, 0 and 2 for 1 + 2 + 2 = 5, so 5/3.
        Assert.Equal(5.0 / 3, hungarian.RunMunkres().Value, 9);
        Assert.Equal(new int[,] { { 0, 1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } }, hungarian.M);

        hungarian.SetCostMatrix(square, Function.Max);
        Assert.Equal(11.0 / 3, hungarian.RunMunkres().Value, 9);
        Assert.Equal(new int[,] { { 1, 0, 0 }, { 0, 0, 1 }, { 0, 1, 0 } }, hungarian.M);
        // After a Max run C_orig still equals the input, so maximising does not alter the kept
        // cost matrix.
        Assert.Equal(square, hungarian.C_orig);

        double[,] wide = { { 1, 5, 9 }, { 6, 2, 7 } };
        hungarian.SetCostMatrix(wide, Function.Min);
        // A 2x3 matrix gets only two pairs, 1 + 2 = 3 over 2 gives 1.5, and the third column stays
        // unassigned.
        Assert.Equal(1.5, hungarian.RunMunkres().Value, 9);
        Assert.Equal(new int[,] { { 1, 0, 0 }, { 0, 1, 0 } }, hungarian.M);

        hungarian.SetCostMatrix(wide, Function.Max);
        Assert.Equal(7.5, hungarian.RunMunkres().Value, 9);
        Assert.Equal(new int[,] { { 0, 0, 1 }, { 1, 0, 0 } }, hungarian.M);

        double[,] tall = { { 1, 6 }, { 5, 2 }, { 9, 7 } };
        hungarian.SetCostMatrix(tall, Function.Max);
        Assert.Equal(7.5, hungarian.RunMunkres().Value, 9);
        Assert.Equal(new int[,] { { 0, 1 }, { 0, 0 }, { 1, 0 } }, hungarian.M);
    }

    // Similarities between four results of three biclusters each: the best match is no identity
    static List<double[,]> Chain() => new List<double[,]>
    {
        new double[,] { { 0.1, 0.9, 0.2 }, { 0.8, 0.1, 0.1 }, { 0.2, 0.1, 0.7 } },
        new double[,] { { 0.1, 0.2, 0.9 }, { 0.9, 0.1, 0.1 }, { 0.1, 0.8, 0.3 } },
        new double[,] { { 0.7, 0.1, 0.1 }, { 0.1, 0.1, 0.9 }, { 0.2, 0.8, 0.1 } },
    };

    static readonly List<int[]> BestTuples = new List<int[]>
    {
        new[] { 0, 1, 0, 0 }, new[] { 1, 0, 2, 1 }, new[] { 2, 2, 1, 2 }
    };

    [Fact]
    public void MunkresMatchesTheChainOfResults()
    {
        Assert.Equal(BestTuples, new Munkres(Chain(), Function.Max).Run());
    }

    [Fact]
    public void PierskallaFindsTheBestTuplesWhenMaximisingAndMinimising()
    {
        var map = new PierskallaMAP(Chain());
        var best = map.Run(Function.Max);
        Assert.Equal(BestTuples, best);
        // The path cost sums the consecutive similarities along each tuple: 0.9 + 0.9 + 0.7, 0.8 +
        // 0.9 + 0.8 and 0.7 + 0.8 + 0.9 give 2.5 + 2.5 + 2.4 = 7.4.
        Assert.Equal(7.4, map.GetPathCost(best), 9);

        var worst = new PierskallaMAP(Chain()).Run(Function.Min);
        Assert.Equal(new List<int[]> { new[] { 0, 0, 1, 0 }, new[] { 1, 2, 0, 1 }, new[] { 2, 1, 2, 2 } }, worst);
    }
}
