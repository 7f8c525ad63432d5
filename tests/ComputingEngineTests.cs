/*
 * Drives the computing engine end to end on a local database file. It covers queued NMF runs, a
 * failed save written later, and merging several results by Hungarian, Pierskalla, triclustering
 * and consensus items. It also covers the TCP messages a service node uses to report to and obey a
 * manager. Each test builds a fresh database through DatabaseTests.NewDB, which sets static
 * globals, and the shared Engine collection keeps these tests from running at once. Listeners are
 * stopped in finally blocks through the static TCPModule.Exitpp flag and StopListner.
 */
using AspectAnalyzerCommon;
using AspectAnalyzerCommon.Tools;
using BiClusteringCommon;
using Common;
using EnsembleBiclustering;
using HungarianAlgorithm;
using MAPCommon;
using NMFs;
using Pierskalla;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlServerCe;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

[Collection("Engine")]
public class ComputingEngineTests
{
    /// <summary>A stored 30x20 matrix with two planted blocks, which are its expected biclusters.</summary>
    static int SaveMatrix(DBTools db)
    {
        // A fixed seed keeps the noise the same on every run.
        var r = new Random(1);
        var v = new double[30, 20];
        for (int i = 0; i < 30; i++)
            for (int j = 0; j < 20; j++)
                v[i, j] = 0.1 * r.NextDouble() + ((i < 15) == (j < 10) ? 5 : 0);
        var matrix = new Matrix(null, "planted", "tests", v);
        matrix.AddBicluster(15, 10, 0, 0);
        matrix.AddBicluster(15, 10, 15, 10);
        return db.SaveMatrix(matrix).Value;
    }

    /// <summary>
    /// Values are given as strings or numbers for the method to parse: 30 steps, extraction method
    /// 0 and theta 0.5.
    /// </summary>
    static List<Tuple<MethodsParameters, object>> TuneParameters() => new List<Tuple<MethodsParameters, object>>
    {
        Tuple.Create(MethodsParameters.MaxMunberOfSteps, (object)"30"),
        Tuple.Create(MethodsParameters.ExtractionMethod, (object)0),
        Tuple.Create(MethodsParameters.Theta, (object)"0.5"),
    };

    static BiclusteringTask Result(Matrix matrix, params Bicluster[] biclusters)
    {
        var task = new BiclusteringTask(matrix, Methods.PLSA);
        task.FoundedBiclusters.AddRange(biclusters);
        return task;
    }

    /// <summary>
    /// Polls every 100 ms for up to the given seconds and returns the final check, so a condition
    /// that turns true at the last moment still counts.
    /// </summary>
    static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void QueuedNmfTasksAreComputedAndStoredWithTheirBiclusters()
    {
        DBTools db = DatabaseTests.NewDB();
        int id = SaveMatrix(db);
        var engine = new ComputingEngine(NodeType.Desktop);
        var progress = new List<int>();
        var labels = new List<string>();
        engine.UpdateProgress = p => progress.Add(p);
        engine.UpdateLabel = (running, queued) => labels.Add(queued);
        Methods[] methods = { Methods.PLSA, Methods.KULLBACK_LIEBER, Methods.LEAST_SQUARE_ERROR, Methods.NonSmooth_KULLBACK_LIEBER, Methods.FABIA };

        // One task is queued and cleared first, so the label shows the queue really empties before
        // the five are added.
        engine.AddTaskToQueue(Methods.PLSA, 2, id, TuneParameters());
        engine.ClearQueue();
        Assert.Equal("0 tasks in queue", labels.Last());
        foreach (Methods method in methods)
            engine.AddTaskToQueue(method, 2, id, TuneParameters());
        Assert.Equal("5 tasks in queue", labels.Last());
        // The stored results are read as soon as ServeQueue returns, so it has served every queued
        // task by then.
        engine.ServeQueue();

        List<BiclusteringTask> stored = db.GetResult(null, id, false, null, null);
        // Results are stored in the order their tasks were queued.
        Assert.Equal(methods, stored.Select(r => r.Method).ToArray());
        Assert.All(stored, r =>
        {
            Assert.Equal(2, r.FoundedBiclusters.Count);
            Assert.Equal(2, r.GetFeatureValue(FetureType.BiclusterCount));
            Assert.Contains(r.Features, f => f.type == FetureType.Divergence);
            // W is loaded only when the third argument is true; it has one row per matrix row and
            // one column per bicluster, 30 x 2.
            double[,] w = ((NMF)db.GetResult(r.IdResult, null, true, null, null).Single()).GetWmatrix;
            Assert.Equal(new[] { 30, 2 }, new[] { w.GetLength(0), w.GetLength(1) });
        });
        // Progress drops back to 0 when serving ends; before that the positive values only rise
        // and end between 90 and 100.
        Assert.Equal(0, progress.Last());
        List<int> running = progress.Where(p => p > 0).ToList();
        Assert.True(running.Count > 1);
        Assert.Equal(running.OrderBy(p => p), running);
        Assert.InRange(running.Last(), 90, 100);
    }

    [Fact]
    public void AResultWhoseSaveFailsIsWrittenOnTheNextTry()
    {
        DBTools db = DatabaseTests.NewDB();
        int id = SaveMatrix(db);
        // Runs a statement straight on the database file, here to hide and restore the RESULT
        // table.
        Action<string> execute = sql => { using (var conn = new SqlCeConnection(Globals.SDFConnectionString)) { conn.Open(); new SqlCeCommand(sql, conn).ExecuteNonQuery(); } };
        var engine = new ComputingEngine(NodeType.Desktop);
        engine.AddTaskToQueue(Methods.LEAST_SQUARE_ERROR, 2, id, TuneParameters());
        // With the table renamed, saving the finished result fails, which the engine logs as zero
        // results written.
        execute("ALTER TABLE RESULT RENAME TO RESULT_OFF");
        // ServeQueue runs on its own thread so the test can wait for the log line and restore the
        // table meanwhile.
        var serve = new Thread(engine.ServeQueue);
        serve.Start();
        try
        {
            Assert.True(WaitFor(() => File.Exists(Globals.logfilename) && File.ReadAllText(Globals.logfilename).Contains("Sucessfully write 0 results")));
            execute("ALTER TABLE RESULT_OFF RENAME TO RESULT");
            // WriteResults writes the result still held in memory now that the table is back.
            engine.WriteResults();
            Assert.Single(db.GetResult(null, id, false, null, null));
        }
        finally
        {
            // The serving thread is aborted in any case so it does not keep running after the
            // test.
            serve.Abort();
        }
    }

    [Fact]
    public void MergeItemsStoreOneMergedResultEach()
    {
        DBTools db = DatabaseTests.NewDB();
        Matrix matrix = db.GetMatrix(SaveMatrix(db));
        // Three results of the planted blocks; the second lists them the other way round
        var results = new List<BiclusteringTask>
        {
            Result(matrix, new Bicluster(0, 0, 15, 10), new Bicluster(15, 10, 15, 10)),
            Result(matrix, new Bicluster(15, 10, 14, 10), new Bicluster(0, 0, 15, 9)),
            Result(matrix, new Bicluster(1, 0, 14, 10), new Bicluster(15, 11, 15, 9)),
        };
        // Each cost matrix links one result to the next by Jaccard similarity of rows and columns
        // together; the Hungarian and Pierskalla mergers take this chain.
        var costs = new List<double[,]>();
        for (int i = 1; i < results.Count; i++)
            costs.Add(BiClusteringUtils.GetCostMatrixForBiclusters(results[i - 1].GetBiclusters(), results[i].GetBiclusters(), BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex));
        var tri = new TriClustering(matrix, null);
        tri.SetEnsemble(results);
        // The triclustering merger is asked for two biclusters, the number of planted blocks.
        tri.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2) });
        var consensus = new Consensus(matrix, null);
        consensus.SetEnsemble(results);

        var engine = new ComputingEngine(NodeType.Desktop);
        // Each merging item carries the three results as its parameters; the consensus is queued
        // separately as a biclustering task.
        foreach (var item in new[] { new ComputeItem(new Munkres(costs, Function.Max), ComputeItemsTypes.Merging_Hungarian),
                                     new ComputeItem(new PierskallaMAP(costs), ComputeItemsTypes.Merging_Pierskalla),
                                     new ComputeItem(tri, ComputeItemsTypes.Merging_TriCluster) })
        {
            item.Parameters.AddRange(results);
            engine.AddItemToCompute(item);
        }
        engine.AddBiclusteringResultToQueue(consensus, ComputeItemsTypes.BiClustering, Methods.CONSENSUS);
        engine.ServeQueue();

        List<BiclusteringTask> merged = db.GetResult(null, matrix.ID, false, Methods.CONSENSUS, null);
        // The Hungarian, Pierskalla and consensus outputs are stored under CONSENSUS, while the
        // triclustering output is stored under TRICLUSTERING.
        Assert.Equal(3, merged.Count);
        // Both assignment mergers give exactly the planted blocks, despite the reversed order and
        // the rows and columns missing in two of the results.
        foreach (BiclusteringTask result in merged.Take(2))
        {
            Assert.Equal(Enumerable.Range(0, 15), result.FoundedBiclusters[0].cluster1);
            Assert.Equal(Enumerable.Range(0, 10), result.FoundedBiclusters[0].cluster2);
            Assert.Equal(Enumerable.Range(15, 15), result.FoundedBiclusters[1].cluster1);
            Assert.Equal(Enumerable.Range(10, 10), result.FoundedBiclusters[1].cluster2);
        }
        Assert.Equal(2, merged[2].FoundedBiclusters.Count);
        Assert.Equal(2, db.GetResult(null, matrix.ID, false, Methods.TRICLUSTERING, null).Single().FoundedBiclusters.Count);
    }

    [Fact]
    public void GetBiclustersItemStoresTheBiclustersOfAStoredResult()
    {
        DBTools db = DatabaseTests.NewDB();
        int id = SaveMatrix(db);
        NMF nmf = NMF.GetNMFByMethod(Methods.LEAST_SQUARE_ERROR, db.GetMatrix(id));
        nmf.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2) });
        int result = db.SaveResult(nmf.Compute()).Value;
        BiclusteringTask stored = db.GetResult(result, null, true, null, null).Single();
        // Compute alone leaves the stored result without biclusters.
        Assert.Empty(stored.FoundedBiclusters);

        var engine = new ComputingEngine(NodeType.Desktop);
        // The GetBiclusters item extracts biclusters for the stored result and saves them under
        // the same result id.
        engine.AddBiclusteringResultToQueue(stored, ComputeItemsTypes.GetBiclusters, stored.Method);
        engine.ServeQueue();

        Assert.Equal(2, db.GetResult(result, null, false, null, null).Single().FoundedBiclusters.Count);
    }

    [Fact]
    public void NodeTaskQueuedByAddQueueReportsProgress()
    {
        DBTools db = DatabaseTests.NewDB();
        NMF nmf = NMF.GetNMFByMethod(Methods.PLSA, db.GetMatrix(SaveMatrix(db)));
        nmf.ParseParameters(TuneParameters());
        nmf.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2) });
        var engine = new ComputingEngine(NodeType.Service);
        var progress = new List<int>();
        engine.UpdateProgress = p => progress.Add(p);

        engine.AddBiclusteringResultToQueue(nmf, ComputeItemsTypes.BiClustering, Methods.PLSA);
        engine.ServeQueue();

        // On a Service node the progress callback still receives values between 1 and 100.
        Assert.Contains(progress, p => p > 0 && p <= 100);
    }

    [Fact]
    public void TcpModuleReceivesEveryMessageSentBackToBackOrWhileAnotherIsStillSending()
    {
        int port = DatabaseTests.FreePort();
        // Exitpp is static and read by every TCPModule; it is cleared so the listener keeps
        // running until finally sets it.
        TCPModule.Exitpp = false;
        var received = new ConcurrentQueue<string>();
        var module = new TCPModule();
        // Each received payload is a BinaryFormatter-serialised MessageLog.
        module.StartReceive((data, address) => received.Enqueue(((MessageLog)new BinaryFormatter().Deserialize(new MemoryStream(data))).Message), port);
        try
        {
            // Gives the listener time to start before the first send.
            Thread.Sleep(500);
            for (int i = 0; i < 6; i++)
                BiClusteringUtils.SendTCPMessage(new MessageLog { type = MessageType.Log, Message = "message " + i }, "127.0.0.1", port);
            WaitFor(() => received.Count == 6, 10);
            // Messages may arrive in any order, so they are compared sorted.
            Assert.Equal(Enumerable.Range(0, 6).Select(i => "message " + i), received.OrderBy(m => m));

            // A client that keeps its connection open does not hold up another, and each connection is closed once read
            var slowMessage = new MemoryStream();
            new BinaryFormatter().Serialize(slowMessage, new MessageLog { type = MessageType.Log, Message = "slow" });
            byte[] bytes = slowMessage.ToArray();
            // ReceiveTimeout makes the final Read fail after 5 s, rather than wait forever, if the
            // server never closes the connection.
            using (var slow = new System.Net.Sockets.TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 })
            {
                // Only the first 10 bytes are sent, leaving this connection open mid-message.
                slow.GetStream().Write(bytes, 0, 10);
                BiClusteringUtils.SendTCPMessage(new MessageLog { type = MessageType.Log, Message = "quick" }, "127.0.0.1", port);
                bool quickWhileSlowOpen = WaitFor(() => received.Contains("quick"), 5);
                slow.GetStream().Write(bytes, 10, bytes.Length - 10);
                // Shutting down the sending side marks the end of the message, so the server can
                // finish reading it.
                slow.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
                Assert.True(quickWhileSlowOpen);
                // A read of 0 bytes means the server has closed its end.
                Assert.Equal(0, slow.GetStream().Read(new byte[1], 0, 1));
            }
            Assert.True(WaitFor(() => received.Contains("slow"), 5));
        }
        finally
        {
            TCPModule.Exitpp = true;
            module.StopListner();
        }
    }

    [Fact]
    public void TcpModuleStopsListeningWhenStoppedAndTriesATakenPortOnce()
    {
        int port = DatabaseTests.FreePort();
        TCPModule.Exitpp = false;
        var module = new TCPModule();
        module.StartReceive((data, address) => { }, port);
        Thread.Sleep(500);
        TCPModule.Exitpp = true;
        module.StopListner();
        Thread.Sleep(500);
        // After StopListner nothing accepts on the port, so connecting fails.
        Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", port));

        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        taken.Start();
        // Counts logged listener failures, reading under the logger's lock so that no line is read
        // half-written.
        Func<int> failures = () => { lock (Logger.FileLock) return File.Exists("Log.txt") ? File.ReadLines("Log.txt").Count(l => l.Contains(" - listner 1 - ")) : 0; };
        int before = failures();
        try
        {
            new TCPModule().StartReceive((data, address) => { }, port);
            Thread.Sleep(1000);
            // Exactly one failure is logged in a second, so a taken port is tried once and not
            // again.
            Assert.Equal(before + 1, failures());
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void NodeReportsAndObeysTheManagerOverTcp()
    {
        DBTools db = DatabaseTests.NewDB();
        int id = SaveMatrix(db);
        // The manager address and both ports are static globals the engine reads; free ports keep
        // the listeners from clashing.
        Globals.MasterIP = "127.0.0.1";
        Globals.SlaveManagerPort = DatabaseTests.FreePort();
        Globals.TaskPort = DatabaseTests.FreePort();
        TCPModule.Exitpp = false;
        var received = new ConcurrentQueue<MessageValue>();
        var manager = new TCPModule();
        // The test plays the manager and records every message the node sends to SlaveManagerPort.
        manager.StartReceive((data, address) => received.Enqueue((MessageValue)new BinaryFormatter().Deserialize(new MemoryStream(data))), Globals.SlaveManagerPort);
        var engine = new ComputingEngine(NodeType.Service);
        string queued = null;
        engine.UpdateLabel = (running, inQueue) => queued = inQueue;
        Action<MessageValue> send = message => BiClusteringUtils.SendTCPMessage(message, "127.0.0.1", Globals.TaskPort);
        Func<MessageTask> addQueue = () =>
        {
            NMF nmf = NMF.GetNMFByMethod(Methods.LEAST_SQUARE_ERROR, db.GetMatrix(id));
            nmf.ParseParameters(new List<Tuple<MethodsParameters, object>> { Tuple.Create(MethodsParameters.NumberOfBiClusters, (object)2) });
            return new MessageTask { type = MessageType.AddQueue, taskToCompute = nmf, TaskType = ComputeItemsTypes.BiClustering, Method = Methods.LEAST_SQUARE_ERROR };
        };
        try
        {
            // InitializeQueues opens the node to messages on TaskPort and announces it to the
            // manager with a status message.
            engine.InitializeQueues();
            Assert.True(WaitFor(() => received.OfType<MessageStatus>().Any(s => s.Node == NodeType.Service)));

            Matrix matrix = db.GetMatrix(id);
            var tri = new TriClustering(matrix, null);
            tri.SetEnsemble(new List<BiclusteringTask> { Result(matrix, new Bicluster(0, 0, 15, 10)), Result(matrix, new Bicluster(0, 0, 14, 10)) });
            send(new MessageTask { type = MessageType.AddQueue, taskToCompute = tri, TaskType = ComputeItemsTypes.BiClustering, Method = Methods.TRICLUSTERING });
            // A queued task shows in the label, and Clear takes it off again.
            Assert.True(WaitFor(() => queued == "1 tasks in queue"));
            send(new MessageValue { type = MessageType.Clear });
            Assert.True(WaitFor(() => queued == "0 tasks in queue"));

            send(addQueue());
            Assert.True(WaitFor(() => queued == "1 tasks in queue"));
            // Run makes the node serve its queue.
            send(new MessageValue { type = MessageType.Run });
            // The result row is written before its biclusters: wait for both biclusters
            Assert.True(WaitFor(() => db.GetResult(null, id, false, null, null).Sum(r => r.FoundedBiclusters.Count) == 2));
            Assert.Equal(2, db.GetResult(null, id, false, null, null).Single().FoundedBiclusters.Count);

            send(new MessageValue { type = MessageType.GetConfig });
            // GetConfig is answered with the node's current settings, including the cached result
            // count.
            Assert.True(WaitFor(() => received.OfType<MessageConfig>().Any(c => c.NumOfCachedRes == Globals.NumberOfCachedResults)));
            // A config from another address than the manager's is ignored
            using (var stranger = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                stranger.Connect("127.0.0.1", Globals.TaskPort);
                new BinaryFormatter().Serialize(stranger.GetStream(), new MessageConfig { type = MessageType.Config, LogFile = Globals.logfilename, MasterIP = "127.0.0.2", NumOfCachedRes = 3 });
            }
            // MasterIP stays unchanged for 2 s, which shows the stranger's config was dropped.
            Assert.False(WaitFor(() => Globals.MasterIP != "127.0.0.1", 2));
            send(new MessageConfig { type = MessageType.Config, LogFile = Globals.logfilename, MasterIP = "127.0.0.1", NumOfCachedRes = 7, DBSource = "node-db", DBName = "Results" });
            // A config from the manager's own address updates the static settings.
            Assert.True(WaitFor(() => Globals.NumberOfCachedResults == 7 && Globals.DBName == "Results"));
        }
        finally
        {
            TCPModule.Exitpp = true;
            engine.StopApplication();
            manager.StopListner();
            // NumberOfCachedResults is static, so it is put back to 100 for the later tests.
            Globals.NumberOfCachedResults = 100;
        }
    }
}
