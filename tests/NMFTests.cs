/*
 * Runs each NMF variant on a 30x20 non-negative matrix with two planted blocks and checks the
 * factor shapes, the recorded divergence features, the extracted biclusters, and that W and H set
 * from outside read back unchanged. Computed builds the variant with GetNMFByMethod, feeds it
 * parameters through ParseParameters, runs Compute and casts the returned task back to NMF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BiClusteringCommon;
using NMFs;
using Xunit;

public class NMFTests
{
    /// <summary>
    /// V is P x N, W is P x K and H is K x N.
    /// </summary>
    const int P = 30, N = 20, K = 2;

    // 30x20 non-negative matrix with two planted blocks: rows 0-14 x columns 0-9 and rows 15-29 x columns 10-19.
    static Matrix Planted()
    {
        var r = new Random(1);
        var v = new double[P, N];
        for (int i = 0; i < P; i++)
            for (int j = 0; j < N; j++)
                v[i, j] = 0.1 * r.NextDouble() + ((i < 15) == (j < 10) ? 5 : 0);
        return new Matrix(1, "planted", "tests", v);
    }

    static NMF Computed(Methods method, int steps)
    {
        NMF nmf = NMF.GetNMFByMethod(method, Planted());
        nmf.ParseParameters(new List<Tuple<MethodsParameters, object>>
        {
            Tuple.Create(MethodsParameters.MaxMunberOfSteps, (object)steps),
            Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)K),
            Tuple.Create(MethodsParameters.ExtractionMethod, (object)(int)ExtractingMethod.Average),
            Tuple.Create(MethodsParameters.Theta, (object)"0.5"),
        });
        return (NMF)nmf.Compute();
    }

    [Theory]
    [InlineData(Methods.PLSA, false)]
    [InlineData(Methods.KULLBACK_LIEBER, true)]
    [InlineData(Methods.LEAST_SQUARE_ERROR, true)]
    [InlineData(Methods.NonSmooth_KULLBACK_LIEBER, false)]
    [InlineData(Methods.FABIA, false)]
    public void FactorisesPlantedBlocks(Methods method, bool divergenceFalls)
    {
        NMF task = Computed(method, 30);

        Assert.Equal(method, task.Method);
        Assert.Equal(new[] { P, K }, new[] { task.GetWmatrix.GetLength(0), task.GetWmatrix.GetLength(1) });
        Assert.Equal(new[] { K, N }, new[] { task.GetHmatrix.GetLength(0), task.GetHmatrix.GetLength(1) });
        var div = task.Features.Where(f => f.type == FetureType.Divergence).ToList();
        Assert.NotEmpty(div);
        // Divergence features must be numbered 1, 2, 3 and so on, in the order they are listed.
        Assert.Equal(Enumerable.Range(1, div.Count), div.Select(f => f.IndexNbr));
        // Only the Kullback-Leibler and least-squares variants must end with a lower divergence
        // than they started with.
        if (divergenceFalls)
            Assert.True(div.Last().value < div.First().value);
        if (method == Methods.PLSA) // H holds each column's aspect shares, taken from the normalised data
            for (int j = 0; j < N; j++)
                Assert.Equal(1, task.GetHmatrix[0, j] + task.GetHmatrix[1, j], 6);

        List<Bicluster> bics = task.GetBiclusters();
        Assert.Equal(K, bics.Count);
        Assert.All(bics, b =>
        {
            Assert.NotEmpty(b.cluster1);
            Assert.All(b.cluster1, i => Assert.InRange(i, 0, P - 1));
            Assert.All(b.cluster2, j => Assert.InRange(j, 0, N - 1));
            Assert.True(b.ACV.HasValue);
        });
    }

    [Fact]
    public void SavedWAndHGiveBackTheSameMatrices()
    {
        // Five steps are enough to get factors to copy.
        NMF task = Computed(Methods.LEAST_SQUARE_ERROR, 5);
        double[,] w = task.GetWmatrix, h = task.GetHmatrix;

        NMF loaded = NMF.GetNMFByMethod(Methods.LEAST_SQUARE_ERROR, Planted());
        loaded.AddWmatrix(w);
        loaded.AddHmatrix(h);

        // Assert.Equal compares the two-dimensional arrays element by element.
        Assert.Equal(w, loaded.GetWmatrix);
        Assert.Equal(h, loaded.GetHmatrix);
    }

    // V and W have P rows, H has N columns: a bicluster's rows index V's rows, its columns V's columns.
    [Fact]
    public void BiclusterFiguresOfTheNonSquareMatrixReadItsRowsAndColumns()
    {
        NMF task = NMF.GetNMFByMethod(Methods.KULLBACK_LIEBER, Planted());
        int[] rows = { 0, 15, 25 }, cols = { 0, 10 };
        // The submatrix copies V at rows 0, 15 and 25 and columns 0 and 10, so the array overload
        // and the index overload of MeanSquaredResidue must agree to twelve places.
        double[,] v = Planted().Vmatrix, sub = new double[rows.Length, cols.Length];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < cols.Length; j++)
                sub[i, j] = v[rows[i], cols[j]];
        Assert.Equal(task.MeanSquaredResidue(sub), task.MeanSquaredResidue(rows, cols), 12);

        // W's first column holds 0..29: mean 14.5, standard deviation over its P rows 8.66, so mean + std keeps rows 24-29.
        var w = new double[P, K];
        for (int i = 0; i < P; i++)
            w[i, 0] = i;
        task.AddWmatrix(w);
        // The expected rows run from the largest W value down, so the order of the returned
        // indices is checked as well.
        Assert.Equal(new[] { 29, 28, 27, 26, 25, 24 }, task.GetWBicluster(0, ExtractingMethod.Avg_plus_1_STD, null, P));
    }
}
