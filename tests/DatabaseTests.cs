/*
 * Tests the database layer on a fresh local database file per test. It covers saving, listing,
 * reading and deleting matrices and results, the grouped and detailed summaries, and the counts of
 * results still to compute. It also covers bulk inserts, error and connection handling, and the
 * HTTP helper. Most tests store one or two planted 8x6 matrices and a two-bicluster least-squares
 * NMF result, then compare what reads back with what was saved.
 */
using AspectAnalyzerCommon;
using AspectAnalyzerCommon.Experimental;
using AspectAnalyzerCommon.Tools;
using BiClusteringCommon;
using Common;
using NMFs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The engine's database is static (ComputingEngine.DB, Globals), so these tests run one at a time.
[Collection("Engine")]
public class DatabaseTests
{
    /// <summary>A fresh local database file in a new folder, set up as the program does.</summary>
    internal static DBTools NewDB()
    {
        // A random folder per call gives each test its own database and log file.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        Globals.logfilename = Path.Combine(folder, "log.txt");
        Globals.DbMode = SQLMode.SDF;
        Globals.SDFConnectionString = "Data Source=" + Path.Combine(folder, "AspectAnalyzer.sdf") + "; Max Database Size=4091";
        // SetNewDB builds ComputingEngine.DB from the globals just set, so they must be assigned
        // first.
        ComputingEngine.SetNewDB();
        return ComputingEngine.DB;
    }

    /// <summary>An 8x6 matrix with two planted 4x3 biclusters, stored.</summary>
    static int SaveMatrix(DBTools db, string name = "blocks")
    {
        double[,] data = new double[8, 6];
        for (int i = 0; i < 8; i++)
            for (int j = 0; j < 6; j++)
                data[i, j] = (i < 4) == (j < 3) ? 10 + (i + j) % 3 : 0.1 * ((i * j) % 2 + 1);
        Matrix matrix = new Matrix(null, name, "planted", data);
        matrix.ExpectedBiclusters.Add(new Bicluster(null, new[] { 0, 1, 2, 3 }, new[] { 0, 1, 2 }));
        matrix.ExpectedBiclusters.Add(new Bicluster(null, new[] { 4, 5, 6, 7 }, new[] { 3, 4, 5 }));
        return db.SaveMatrix(matrix).Value;
    }

    /// <summary>A least-squares NMF with K = 2 of the stored matrix, computed and post-processed as the engine does.</summary>
    static NMF ComputeResult(DBTools db, int matrix)
    {
        NMF nmf = NMF.GetNMFByMethod(Methods.LEAST_SQUARE_ERROR, db.GetMatrix(matrix));
        nmf.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2), Tuple.Create(MethodsParameters.MaxMunberOfSteps, (object)50) });
        // GetBiclusters extracts the biclusters of the computed factorisation; on an uncomputed
        // NMF it returns null.
        return (NMF)Custom.GetBiclusters(nmf.Compute());
    }

    [Fact]
    public void MatrixIsSavedListedAndReadBack()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db);

        DataListItem item = db.GetVmatrixList().Single();
        // NAME and GROUP are trimmed before comparing; RESNUM counts stored results, none yet.
        Assert.Equal(new object[] { id, "blocks", "planted", 8, 6, 0 }, new object[] { item._ID, item.NAME.Trim(), item.GROUP.Trim(), item.DIM1, item.DIM2, item.RESNUM });

        Matrix matrix = db.GetMatrix(id);
        Assert.Equal(10 + 1.0, matrix.Vmatrix[1, 0]);
        Assert.Equal(0.2, matrix.Vmatrix[7, 1]);
        Assert.Equal(new[] { 4, 5, 6, 7 }, matrix.ExpectedBiclusters[1].cluster1);
        Assert.Equal(new[] { 3, 4, 5 }, matrix.ExpectedBiclusters[1].cluster2);
        Assert.Equal(2, db.GetNumberOfBiclusters(id));
        // An id with no stored matrix reads as null.
        Assert.Null(db.GetMatrix(id + 1));
    }

    [Fact]
    public void ComputedResultIsSavedAndListed()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db);
        NMF nmf = ComputeResult(db, id);
        NMF uncomputed = NMF.GetNMFByMethod(Methods.PLSA, db.GetMatrix(id));
        uncomputed.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2) });
        Assert.Null(Custom.GetBiclusters(uncomputed));

        int result = db.SaveResult(nmf).Value;

        Assert.Equal(1, db.GetVmatrixList().Single().RESNUM);
        double[] acv = nmf.FoundedBiclusters.Select(b => b.ACV.Value).ToArray();
        DataListItem group = db.GetGrouppedResultsForVmatrix(id).Single();
        // The grouped summary has one row per method and K, with the result count and the average,
        // minimum and maximum bicluster ACV.
        Assert.Equal(new object[] { Methods.LEAST_SQUARE_ERROR, 2, 1 }, new object[] { group.METHOD, group.K, group.RESNUM });
        Assert.Equal(acv.Average(), group.AVG, 9);
        Assert.Equal(acv.Min(), group.MIN, 9);
        Assert.Equal(acv.Max(), group.MAX, 9);
        DataListItem detail = db.GetDetailedResultsForVmatrix(id, (int)Methods.LEAST_SQUARE_ERROR, 2).Single();
        Assert.Equal(result, detail._ID);
        Assert.Equal(acv.Max(), detail.MAX, 9);
        // SAVG is the mean of the found biclusters' Similarity values.
        Assert.Equal(nmf.FoundedBiclusters.Average(b => b.Similarity.Value), detail.SAVG, 9);

        // For each method this lists how many more K = 2 results are needed to reach 3. One
        // least-squares result is stored, leaving 2, and PLSA has none, leaving 3.
        List<ItemToCompute> tasks = db.GetAllTasksForID(id, 3, 2, new List<int> { (int)Methods.LEAST_SQUARE_ERROR, (int)Methods.PLSA });
        Assert.Equal(new[] { 2, 3 }, tasks.Select(t => t.Count));
        Assert.Equal(Methods.PLSA, tasks[1].Method);
        // With a target of 1 the stored result is enough, so nothing is listed.
        Assert.Empty(db.GetAllTasksForID(id, 1, 2, new List<int> { (int)Methods.LEAST_SQUARE_ERROR }));
    }

    [Fact]
    public void SavedResultIsReadBackByMatrixMethodAndId()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db);
        NMF nmf = ComputeResult(db, id);
        int result = db.SaveResult(nmf).Value;

        // GetResult filters by result id, matrix id, method and K, where null means any; the third
        // argument loads the W and H matrices.
        BiclusteringTask read = db.GetResult(null, id, false, null, null).Single();
        Assert.Equal(new object[] { result, Methods.LEAST_SQUARE_ERROR, id }, new object[] { read.IdResult, read.Method, read.DataMatrixID });
        Assert.Equal(nmf.FoundedBiclusters.Select(b => b.cluster1), read.FoundedBiclusters.Select(b => b.cluster1));
        Assert.Equal(nmf.FoundedBiclusters.Select(b => b.cluster2), read.FoundedBiclusters.Select(b => b.cluster2));
        Assert.Equal(nmf.Features.Select(f => f.value).OrderBy(v => v), read.Features.Select(f => f.value).OrderBy(v => v));
        Assert.Equal(2, read.ExpectedBiclusters.Count);
        Assert.Single(db.GetResult(null, id, false, Methods.LEAST_SQUARE_ERROR, 2));
        Assert.Empty(db.GetResult(null, id, false, Methods.LEAST_SQUARE_ERROR, 3));
        Assert.Empty(db.GetResult(null, id, false, Methods.PLSA, 2));

        Assert.Null(((NMF)db.GetResult(result, null, false, null, null).Single()).Wmatrix);
        NMF withMatrices = (NMF)db.GetResult(result, null, true, null, null).Single();
        Assert.Equal(nmf.GetWmatrix, withMatrices.GetWmatrix);
        Assert.Equal(nmf.GetHmatrix, withMatrices.GetHmatrix);
        Assert.Equal(nmf.GetHmatrix, ((NMF)db.GetNMF(id, result)).GetHmatrix);
    }

    [Fact]
    public void DeleteResultAndDeleteVmatrixRemoveWhatTheyName()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db), other = SaveMatrix(db, "other");
        int first = db.SaveResult(ComputeResult(db, id)).Value;
        int second = db.SaveResult(ComputeResult(db, id)).Value;
        db.SaveResult(ComputeResult(db, other));
        // Counts the rows a raw query returns, to check that dependent rows are gone.
        Func<string, int> count = query => db.ExecuteSelectCommand(query, "test").Rows.Count;

        Assert.True(db.DeleteResult(first) > 0);
        Assert.Equal(new[] { second }, db.GetResult(null, id, false, null, null).Select(r => r.IdResult.Value));
        // Deleting a result also removes its MATRIX and FEATURE rows.
        Assert.Equal(0, count("SELECT * FROM MATRIX WHERE id_result = " + first) + count("SELECT * FROM FEATURE WHERE id_result = " + first));

        Assert.NotNull(db.DeleteVmatrix(id));
        Assert.Equal(new[] { other }, db.GetVmatrixList().Select(m => m._ID));
        // Deleting a matrix removes its results with their MATRIX and FEATURE rows, and its
        // BICLUSTER rows, while the other matrix's result stays.
        Assert.Equal(0, count("SELECT * FROM MATRIX WHERE id_result = " + second) + count("SELECT * FROM FEATURE WHERE id_result = " + second)
            + count("SELECT * FROM RESULT WHERE id_matrix = " + id) + count("SELECT * FROM BICLUSTER WHERE id_matrix = " + id));
        Assert.Single(db.GetResult(null, other, true, null, null));
    }

    [Fact]
    public void ResultsAreReadByKAloneAndCountedByGroup()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db), other = SaveMatrix(db, "other");
        NMF two = ComputeResult(db, id), one = ComputeResult(db, id);
        // With one bicluster dropped, this result's K is 1, so a search for K = 2 finds only the
        // other result.
        one.FoundedBiclusters.RemoveAt(0);
        int result = db.SaveResult(two).Value;
        db.SaveResult(one);

        Assert.Equal(new int?[] { result }, db.GetResult(null, null, false, null, 2).Select(r => r.IdResult));
        Assert.Equal(two.GetWmatrix, ((NMF)db.GetResult(null, null, true, null, 2).Single()).GetWmatrix);
        List<ItemToCompute> tasks = db.GetNumberOfResults("planted", (int)Methods.LEAST_SQUARE_ERROR, 3, false);
        Assert.Equal(new[] { id, other }, tasks.Select(t => t.ID));
        // Each count is 3 minus the stored least-squares results of a matrix in the group,
        // whatever their K: two are stored for the first, leaving 1, and none for the other,
        // leaving 3.
        Assert.Equal(new[] { 1, 3 }, tasks.Select(t => t.Count));
    }

    [Fact]
    public void ResultsWithoutACVAreListedWithTheOthers()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db);
        foreach (Tuple<Methods, double?> saved in new[] { Tuple.Create(Methods.CONSENSUS, (double?)null), Tuple.Create(Methods.CONSENSUS, (double?)0.5), Tuple.Create(Methods.TRICLUSTERING, (double?)null) })
        {
            BiclusteringTask task = new BiclusteringTask(db.GetMatrix(id), saved.Item1);
            // Both scores are either null or 0.5, so some results carry no scores at all.
            task.FoundedBiclusters.Add(new Bicluster(null, new[] { 0, 1 }, new[] { 0, 1 }, saved.Item2, saved.Item2));
            db.SaveResult(task);
        }

        // A result with null scores is still listed, with NaN as its average.
        Assert.Equal(new[] { double.NaN, 0.5 }, db.GetDetailedResultsForVmatrix(id, (int)Methods.CONSENSUS, 1).Select(r => r.SAVG));
        // The CONSENSUS group averages only its non-null 0.5; the TRICLUSTERING group has nothing
        // to average and shows NaN.
        Assert.Equal(new[] { 0.5, double.NaN }, db.GetGrouppedResultsForVmatrix(id).Select(r => r.AVG));
    }

    [Fact]
    public void ComputeAverageFromMinTakesTheBestResultOfEachStepCount()
    {
        DBTools db = NewDB();
        // Rows are written directly: three results of method 2 for matrix 5, two of them sharing
        // step count 200 with different diff values, each with one type 4 feature.
        db.ExecuteSelectCommand("INSERT INTO RESULT (id_result, id_method, id_matrix, diff, steps) VALUES (1, 2, 5, 0.5, 100), (2, 2, 5, 0.9, 200), (3, 2, 5, 1.2, 200); " +
            "INSERT INTO FEATURE (id_result, [index], value, id_feature_type) VALUES (1, 0, 7, 4), (2, 0, 9, 4), (3, 0, 11, 4)", "test");

        Assert.Equal(9, db.ComputeAverageFromMin(2, 5, 5, 4, "MIN"));
    }

    /// <summary>
    /// readlink from the C library resolves a /proc/self/fd entry to the file it points at, so this
    /// test needs Linux.
    /// </summary>
    [DllImport("libc")]
    static extern int readlink(string path, byte[] buffer, int size);

    [Fact]
    public void ReadsAndSavesCloseTheirConnections()
    {
        DBTools db = NewDB();
        int id = SaveMatrix(db);
        NMF nmf = ComputeResult(db, id);
        nmf.IdResult = db.SaveResult(nmf);
        // Splitting on = and ; leaves the file path as the second piece.
        string file = Globals.SDFConnectionString.Split('=', ';')[1];
        byte[] link = new byte[4096];
        Func<int> openFiles = () => Directory.GetFiles("/proc/self/fd").Count(fd => { int n = readlink(fd, link, link.Length); return n > 0 && Encoding.UTF8.GetString(link, 0, n) == file; });
        // Calls once to settle, then 20 more times; open handles to the file may grow by at most
        // 2, so each call must close its connection.
        Action<Action> noneLeftOpen = call =>
        {
            call();
            int before = openFiles();
            for (int i = 0; i < 20; i++)
                call();
            Assert.InRange(openFiles(), 0, before + 2);
        };

        noneLeftOpen(() => db.GetGrouppedResultsForVmatrix(id));
        noneLeftOpen(() => db.GetNumberOfResults("planted", (int)Methods.LEAST_SQUARE_ERROR, 3, false));
        noneLeftOpen(() => db.SaveResult(nmf));
    }

    [Fact]
    public void BulkInsertWritesDataTable()
    {
        DBTools db = NewDB();
        DataTable table = new DataTable("FEATURE");
        table.Columns.Add("id_result", typeof(int));
        table.Columns.Add("index", typeof(int));
        table.Columns.Add("value", typeof(double));
        table.Columns.Add("id_feature_type", typeof(int));
        table.Rows.Add(7, 1, 0.5, (int)FetureType.MSR);
        // DBNull in the table is written as a NULL value.
        table.Rows.Add(7, 2, DBNull.Value, (int)FetureType.ACV);

        db.BulkInsert(table);

        DataTable read = db.ExecuteSelectCommand("SELECT * FROM FEATURE ORDER BY [index]", "test");
        Assert.Equal(new object[] { 0.5, DBNull.Value }, read.Rows.Cast<DataRow>().Select(r => r["value"]));
    }

    [Fact]
    public void FailedSelectThrowsInsteadOfGivingNoRows()
    {
        // A query on a missing table throws instead of returning an empty table.
        Assert.ThrowsAny<Exception>(() => NewDB().ExecuteSelectCommand("SELECT * FROM NO_SUCH_TABLE", "test"));
    }

    [Fact]
    public void TestConnectionIsTrueForTheFileOnly()
    {
        Assert.True(NewDB().TestConnection());

        // For a database file in a folder that does not exist, TestConnection returns false, and
        // listing gives an empty list rather than an exception.
        Globals.SDFConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "NoSchema.sdf");
        ComputingEngine.SetNewDB();
        Assert.False(ComputingEngine.DB.TestConnection());
        Assert.Empty(ComputingEngine.DB.GetVmatrixList());

        Globals.DbMode = SQLMode.MSSQL;
        // Nothing listens on a free loopback port, so the SQL Server connection test returns
        // false.
        Globals.source = "127.0.0.1," + FreePort();
        ComputingEngine.SetNewDB();
        Assert.False(ComputingEngine.DB.TestConnection());
    }

    [Fact]
    public void CompareBigTwoLogsEachMatrixWithTwoResults()
    {
        DBTools db = NewDB();
        int two = SaveMatrix(db), one = SaveMatrix(db, "one");
        foreach (int matrix in new[] { two, two, one })
        {
            BiclusteringTask task = new BiclusteringTask(db.GetMatrix(matrix), Methods.CONSENSUS);
            task.FoundedBiclusters.Add(new Bicluster(null, new[] { 0, 1 }, new[] { 0, 1 }));
            db.SaveResult(task);
        }

        // Only the matrix with two results is compared; both hold the same bicluster, so their
        // similarity is 1.
        Custom.CompareBigTwo(two, one);

        string log = File.ReadAllText(Globals.logfilename);
        Assert.Contains(string.Format("matrix {0}, results 1 and 2, similarity 1", two), log);
        Assert.DoesNotContain(string.Format("matrix {0},", one), log);
    }

    [Fact]
    public void HTTPGetReturnsTheBodyOrNoServerResponse()
    {
        string url = string.Format("http://127.0.0.1:{0}/", FreePort());
        HTTPGet get = new HTTPGet();
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener answers one request with the body 1.2.3.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = System.Text.Encoding.UTF8.GetBytes("1.2.3");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            get.Request(url + "version.txt");
            Assert.Equal("1.2.3", get.ResponseBody);
        }

        // Once the listener is disposed the request fails, and ResponseBody holds the fixed text
        // instead.
        get.Request(url);
        Assert.Equal("No Server Response", get.ResponseBody);
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read and then released for the caller.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
