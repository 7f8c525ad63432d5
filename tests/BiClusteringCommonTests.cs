/*
 * Tests the bicluster model and matrix handling. It covers similarity and overlap between
 * hand-built biclusters, the cost matrices built from them, and reading, saving and drawing
 * matrices from text files. It also covers the post-processing that scores found biclusters
 * against a matrix's expected ones. Each file test writes its own temporary file.
 */
using BiClusteringCommon;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class BiClusteringCommonTests
{
    /// <summary>
    /// A and B share rows 1 and 2 out of four rows in all, and column 1 out of three; Far shares
    /// nothing with either.
    /// </summary>
    static readonly Bicluster A = new Bicluster(null, new[] { 0, 1, 2 }, new[] { 0, 1 });
    static readonly Bicluster B = new Bicluster(null, new[] { 1, 2, 3 }, new[] { 1, 2 });
    static readonly Bicluster Far = new Bicluster(null, new[] { 5, 6 }, new[] { 5, 6 });

    /// <summary>
    /// Row Jaccard is 2/4 and column Jaccard 1/3. JaccardIndex averages them, JaccardWeighted
    /// weights them by row sizes 3 + 3 and column sizes 2 + 2, and BothAsOne pools rows and columns
    /// into 5-element sets sharing 3 of 7. Levenshtein is the only method where the disjoint pair
    /// scores above zero.
    /// </summary>
    [Theory]
    [InlineData(SimilarityMethods.JaccardIndex, (0.5 + 1.0 / 3) / 2, 0)]
    [InlineData(SimilarityMethods.JaccardWeighted, (6 * 0.5 + 4.0 / 3) / 10, 0)]
    [InlineData(SimilarityMethods.BothAsOne, 3.0 / 7, 0)]
    [InlineData(SimilarityMethods.LevenshteinDistance, 2, 2.5)]
    public void CompareScoresOverlappingAndDisjointBiclusters(SimilarityMethods method, double overlapping, double disjoint)
    {
        Assert.Equal(overlapping, A.Compare(B, method), 9);
        Assert.Equal(disjoint, A.Compare(Far, method), 9);
        Assert.True(A.CheckOverlapping(B));
        Assert.False(A.CheckOverlapping(Far));
    }

    [Fact]
    public void CostMatrixComparesEveryPairInTheChosenMode()
    {
        var original = new List<Bicluster> { A, Far };
        var computed = new List<Bicluster> { B };
        // Rows of the cost matrix follow the original list and columns the computed list; First
        // and Second score only rows (0.5) or only columns (1/3).
        Assert.Equal(new double[,] { { (0.5 + 1.0 / 3) / 2 }, { 0 } },
            BiClusteringUtils.GetCostMatrixForBiclusters(original, computed, BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex));
        Assert.Equal(new double[,] { { 0.5 }, { 0 } },
            BiClusteringUtils.GetCostMatrixForBiclusters(original, computed, BiclusterCompareMode.First, SimilarityMethods.JaccardIndex));
        Assert.Equal(new double[,] { { 1.0 / 3 }, { 0 } },
            BiClusteringUtils.GetCostMatrixForBiclusters(original, computed, BiclusterCompareMode.Second, SimilarityMethods.JaccardIndex));
    }

    [Fact]
    public void MatrixIsReadFromTextFileAndDrawn()
    {
        string file = Path.GetTempFileName();
        // The header line holds a count, the name and the group; it is followed by two bicluster
        // lines and the two data rows.
        File.WriteAllLines(file, new[] { "2\tsample\tsynthetic", "1\t1\t1\t0", "1\t1\t2\t0\t1", "1\t2\t3", "4\t5\t6" });

        var matrix = new Matrix(file, "", "", FileExtensions.TXT);

        Assert.Equal("sample", matrix.name);
        Assert.Equal("synthetic", matrix.group);
        Assert.Equal(2, matrix.dim1);
        Assert.Equal(3, matrix.dim2);
        Assert.Equal(2, matrix.ExpectedBiclusters.Count);
        Assert.Equal(new[] { 0, 1 }, matrix.ExpectedBiclusters[1].cluster2);
        Assert.Equal(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, matrix.Vmatrix);

        string png = file + ".png";
        // One pixel per cell, with x as the row and y as the column, so 2 wide and 3 high. The
        // largest value 6 at (1,2) has no red, and value 1 at (0,0) has green 255 - 255/6 = 213 in
        // integer division.
        using (var bmp = matrix.GenerateBMP(png, true))
        {
            Assert.Equal(2, bmp.Width);
            Assert.Equal(3, bmp.Height);
            Assert.Equal(0, bmp.GetPixel(1, 2).R);
            Assert.Equal(255 - 255 / 6, bmp.GetPixel(0, 0).G);
            Assert.Equal(255, bmp.GetPixel(1, 1).R);
        }
        Assert.True(new FileInfo(png).Length > 0);
    }

    [Fact]
    public void SavedMatrixWithoutBiclustersLoadsBack()
    {
        string file = Path.GetTempFileName();
        new Matrix(null, "m", "g", new double[,] { { 0.5, 2 }, { 3, 4 } }).SaveMatrixinTextFile(file);

        // The empty name and group given to the loader are replaced by those in the saved file,
        // and a matrix saved with no biclusters reads back with an empty list.
        var matrix = new Matrix(file, "", "", FileExtensions.TXT);

        Assert.Equal("m", matrix.name);
        Assert.Equal("g", matrix.group);
        Assert.Empty(matrix.ExpectedBiclusters);
        Assert.Equal(new double[,] { { 0.5, 2 }, { 3, 4 } }, matrix.Vmatrix);
    }

    [Theory]
    [InlineData(false, "1\t2|3\t4")]
    [InlineData(true, "Rows/Columns\tcol0\tcol1|row0\t1\t2|row1\t3\t4")]
    public void PlainAndLabeledFilesLoadAsDataUnderTheGivenName(bool withLabels, string lines)
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines.Split('|'));

        // With the label flag set, the header row and the first column are skipped, so both files
        // give the same 2x2 data.
        var matrix = new Matrix(file, "given", "group", FileExtensions.TXT, 0, withLabels);

        Assert.Equal("given", matrix.name);
        Assert.Equal("group", matrix.group);
        Assert.Equal(2, matrix.dim1);
        Assert.Equal(2, matrix.dim2);
        Assert.Equal(new double[,] { { 1, 2 }, { 3, 4 } }, matrix.Vmatrix);
        using (var bmp = matrix.GenerateBMP())
            Assert.Equal(0, bmp.GetPixel(1, 1).R);
    }

    [Fact]
    public void DrawingNegativeValuesLeavesTheMatrixUnchanged()
    {
        var matrix = new Matrix(null, "m", "g", new double[,] { { -1, 2 }, { 3, 4 } });
        using (var bmp = matrix.GenerateBMP())
        {
            // Drawing takes -1 as the smallest value, giving full red, and the data matrix is left
            // as it was.
            Assert.Equal(255, bmp.GetPixel(0, 0).R);
            Assert.Equal(0, bmp.GetPixel(1, 1).R);
        }
        Assert.Equal(new double[,] { { -1, 2 }, { 3, 4 } }, matrix.Vmatrix);
    }

    [Fact]
    public void PostProcessingScoresFoundAgainstExpectedBiclusters()
    {
        var data = new double[6, 6];
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
                data[i, j] = i < 3 && j < 3 ? (i + 1) * (j + 1) : i >= 3 && j >= 3 ? i + j : (7 * i + 3 * j) % 5;
        var matrix = new Matrix(1, "m", "g", data);
        // AddBicluster takes row count, column count, first row and first column, matching the two
        // blocks above.
        matrix.AddBicluster(3, 3, 0, 0);
        matrix.AddBicluster(3, 3, 3, 3);

        var task = new BiclusteringTask(matrix, Methods.PLSA);
        task.FoundedBiclusters.Add(new Bicluster(null, new[] { 3, 4 }, new[] { 3, 4, 5 }));
        task.FoundedBiclusters.Add(new Bicluster(null, new[] { 0, 1, 2 }, new[] { 0, 1, 2 }));
        task.PostProcessingTask();

        // The first found bicluster covers rows 3 and 4 of the block's rows 3 to 5 and all its
        // columns, so it scores (2/3 + 1)/2. The average over both found biclusters lies halfway
        // between that and 1.
        Assert.Equal((2.0 / 3 + 1) / 2, task.FoundedBiclusters[0].Similarity.Value, 9);
        Assert.Equal(1, task.FoundedBiclusters[1].Similarity.Value, 9);
        Assert.All(task.FoundedBiclusters, b => Assert.Equal(1, b.ACV.Value, 9));
        Assert.Equal((2.0 / 3 + 1) / 2 / 2 + 0.5, task.GetFeatureValue(FetureType.AverageSimilarity), 9);
        Assert.Equal(1, task.GetFeatureValue(FetureType.AverageACV), 9);
    }

    [Fact]
    public void CopiedTaskKeepsEachExpectedBiclusterOnce()
    {
        var matrix = new Matrix(1, "m", "g", new double[3, 3]);
        matrix.AddBicluster(2, 2, 0, 0);

        var copy = new BiclusteringTask(new BiclusteringTask(matrix, Methods.PLSA));

        // The copy still holds the single expected bicluster once.
        Assert.Single(copy.ExpectedBiclusters);
    }

    [Fact]
    public void PostProcessingTakesNoBiclustersAndEmptyOnes()
    {
        var matrix = new Matrix(1, "m", "g", new double[,] { { 1, 2 }, { 2, 4 } });
        matrix.AddBicluster(2, 2, 0, 0);
        var task = new BiclusteringTask(matrix, Methods.PLSA);

        task.PostProcessingTask();
        // With no found biclusters both averages are NaN, the mean of nothing, and post-processing
        // does not throw.
        Assert.True(double.IsNaN(task.GetFeatureValue(FetureType.AverageSimilarity)));
        Assert.True(double.IsNaN(task.GetFeatureValue(FetureType.AverageACV)));

        task.FoundedBiclusters.Add(new Bicluster(null, new int[0], new int[0]));
        task.FoundedBiclusters.Add(new Bicluster(null, new[] { 0, 1 }, new[] { 0, 1 }));
        task.PostProcessingTask();
        // The empty bicluster gets no ACV and is left out of the average, which then comes only
        // from the 2x2 rank-one bicluster with ACV 1.
        Assert.Null(task.FoundedBiclusters[0].ACV);
        Assert.Equal(1, task.GetFeatureValue(FetureType.AverageACV), 9);
    }
}
