/*
 * Builds a small matrix with two planted blocks and hand-made results that each find slightly
 * different variants of those blocks, then checks the ensemble methods Consensus and TriClustering
 * on them. Planted gives the data, Result wraps chosen biclusters in a task, and ThreeResults
 * supplies the shared ensemble that most tests hand to SetEnsemble or to a Consensus helper before
 * calling Compute. The tests cover merging matched biclusters, grouping them across results,
 * capping the merged count, the null result when counts differ, and TriClustering's output under
 * both threading settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BiClusteringCommon;
using EnsembleBiclustering;
using Xunit;

public class EnsembleTests
{
    // 12x10 noise with two planted biclusters of correlated rows: A = rows 0-4 x columns 0-3, B = rows 6-10 x columns 5-8.
    static Matrix Planted()
    {
        var r = new Random(1);
        var v = new double[12, 10];
        for (int i = 0; i < 12; i++)
            for (int j = 0; j < 10; j++)
                v[i, j] = i < 5 && j < 4 ? (i + 1) * (j + 1) : i >= 6 && i <= 10 && j >= 5 && j <= 8 ? i + 2 * j : r.NextDouble();
        return new Matrix(1, "planted", "tests", v);
    }

    // One result of the matrix holding the given biclusters (first row, first column, rows, columns).
    static BiclusteringTask Result(Matrix m, params int[][] bics)
    {
        var task = new BiclusteringTask(m, Methods.PLSA);
        foreach (var b in bics)
            task.FoundedBiclusters.Add(new Bicluster(b[0], b[1], b[2], b[3]));
        return task;
    }

    // Three results that each find variants of A and B, in different orders.
    static List<BiclusteringTask> ThreeResults(Matrix m)
    {
        // The variants differ by one row or column from A or B: the third result's A spans rows
        // 0-5 and its B spans columns 5-9, and the second result lists B first.
        return new List<BiclusteringTask>
        {
            Result(m, new[] { 0, 0, 5, 4 }, new[] { 6, 5, 5, 4 }),
            Result(m, new[] { 6, 5, 4, 4 }, new[] { 0, 0, 5, 3 }),
            Result(m, new[] { 0, 0, 6, 4 }, new[] { 6, 5, 5, 5 }),
        };
    }

    [Fact]
    public void ConsensusMergesMatchedBiclusters()
    {
        Matrix m = Planted();
        var consensus = new Consensus(m, null);
        consensus.SetEnsemble(ThreeResults(m));

        BiclusteringTask task = consensus.Compute();

        Assert.NotNull(task);
        Assert.Equal(Methods.CONSENSUS, task.Method);
        Assert.Equal(2, task.FoundedBiclusters.Count);
        Assert.All(task.FoundedBiclusters, b => Assert.True(b.ACV.HasValue));
        Assert.Contains(task.Features, f => f.type == FetureType.AverageACV);
        // Ordering by smallest row puts the A variant first, whatever order Compute returns.
        var merged = task.FoundedBiclusters.OrderBy(b => b.cluster1.Min()).ToList();
        // The expected sets are the unions of the three variants: rows 0-5 come from the third
        // result's A, and columns 5-9 from its B.
        Assert.Equal(Enumerable.Range(0, 6), merged[0].cluster1.OrderBy(i => i));
        Assert.Equal(Enumerable.Range(0, 4), merged[0].cluster2.OrderBy(i => i));
        Assert.Equal(Enumerable.Range(6, 5), merged[1].cluster1.OrderBy(i => i));
        Assert.Equal(Enumerable.Range(5, 5), merged[1].cluster2.OrderBy(i => i));
    }

    [Fact]
    public void TwoDimensionalMunkresGroupsTheMatchingBiclusters()
    {
        Matrix m = Planted();
        // The second result lists B before A, so each group can only hold one kind of bicluster if
        // matching goes by content rather than position.
        var groups = new Consensus(m, null).GenerateTwoDimensionalMunkres(ThreeResults(m).Select(t => t.FoundedBiclusters).ToList());

        Assert.Equal(2, groups.Length);
        // Every member of a group must share the first member's smallest row: 0 for the A group
        // and 6 for the B group.
        Assert.All(groups, g => Assert.All(g, b => Assert.Equal(g[0].cluster1.Min(), b.cluster1.Min())));
    }

    [Fact]
    public void ConsensusLimitedToOneBiclusterKeepsTheOneWithTheHighestCorrelation()
    {
        Matrix m = Planted();
        var consensus = new Consensus(m, null);
        var all = consensus.CreateGenericBiclusters(ThreeResults(m), 100, 10);
        // The reference is chosen with the same AverageCorrelationValue that the capped call is
        // expected to rank by.
        Bicluster best = all.OrderByDescending(b => consensus.AverageCorrelationValue(b.cluster1.ToArray(), b.cluster2.ToArray())).First();

        // The extra argument 1 caps the output, so exactly one bicluster must come back.
        var kept = consensus.CreateGenericBiclusters(ThreeResults(m), 100, 10, 1);

        Assert.Equal(best.cluster1, Assert.Single(kept).cluster1);
    }

    [Fact]
    public void ConsensusOfResultsWithDifferentBiclusterCountsIsNull()
    {
        Matrix m = Planted();
        var results = ThreeResults(m);
        // The ensemble now has 2, 1 and 2 biclusters per result, which Compute must turn into
        // null.
        results[1].FoundedBiclusters.RemoveAt(0);
        var consensus = new Consensus(m, null);
        consensus.SetEnsemble(results);

        Assert.Null(consensus.Compute());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TriClusteringFindsTheRequestedNumberOfBiclusters(bool multithreading)
    {
        Matrix m = Planted();
        var tri = new TriClustering(m, null);
        tri.SetEnsemble(ThreeResults(m));
        // Each parameter is a key paired with a boxed value; the count is a boxed int and the
        // threading flag a boxed bool.
        tri.ParseParameters(new List<Tuple<MethodsParameters, object>>
        {
            Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2),
            Tuple.Create(MethodsParameters.Multithreading, (object)multithreading),
        });

        BiclusteringTask task = tri.Compute();

        Assert.NotNull(task);
        Assert.Equal(2, task.FoundedBiclusters.Count);
        Assert.All(task.FoundedBiclusters, b =>
        {
            Assert.NotEmpty(b.cluster1);
            // Indices must stay within the 12x10 matrix.
            Assert.All(b.cluster1, i => Assert.InRange(i, 0, 11));
            Assert.All(b.cluster2, j => Assert.InRange(j, 0, 9));
            Assert.True(b.ACV.HasValue);
        });
    }

    // Results of a 6x6 matrix that find the blocks A = rows 0-2 x columns 0-2 and B = rows 3-5 x columns 3-5:
    // two results that agree, and a single one (its search ends with one layer left); the sequential search,
    // whose loss the parallel one shares.
    [Fact]
    public void TriClusteringGivesBackTheBiclustersThatTheResultsAgreeOn()
    {
        var r = new Random(2);
        var v = new double[6, 6];
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
                v[i, j] = r.NextDouble();
        var m = new Matrix(1, "blocks", "tests", v);
        // The block A is written a = rows 0-2 x columns 0-2, and b = rows 3-5 x columns 3-5, in
        // the first row, first column, rows, columns layout of Result.
        int[] a = { 0, 0, 3, 3 }, b = { 3, 3, 3, 3 };
        // The first ensemble holds two results listing the same blocks in swapped order; the
        // second holds only one result.
        foreach (var results in new[] { new List<BiclusteringTask> { Result(m, a, b), Result(m, b, a) }, new List<BiclusteringTask> { Result(m, a, b) } })
        {
            var tri = new TriClustering(m, null);
            tri.SetEnsemble(results);
            tri.ParseParameters(new List<Tuple<MethodsParameters, object>>
            {
                Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2),
                Tuple.Create(MethodsParameters.Multithreading, (object)false),
            });

            // Each bicluster becomes "rows x columns" in its stored order, so the check also
            // requires the indices to be ascending.
            var found = tri.Compute().FoundedBiclusters.Select(f => string.Join(",", f.cluster1) + " x " + string.Join(",", f.cluster2));

            Assert.Equal(new[] { "0,1,2 x 0,1,2", "3,4,5 x 3,4,5" }, found.OrderBy(f => f));
        }
    }
}
