/*
 * Runs queued ComputeItems on a fixed set of worker threads and buffers their results for writing
 * to a shared database. Work enters through AddTaskToQueue, AddBiclusteringResultToQueue,
 * AddItemToCompute, or TCP messages decoded by queue_ReceiveCompleted and dispatched by CEChanged.
 * ServeQueue, allowed to run once at a time, dequeues items into StartSingleThread, whose worker
 * threads pass results to AddResult. Results wait in ResultsToWrite and are flushed by
 * WriteResults when the buffer reaches a threshold and again after all workers finish. QueueLock
 * guards both queues and the in-progress flag; step counters drive UpdateProgress, and
 * InitializeQueues must be called to start the listener and the five-second status reports to the
 * master.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Linq;

using BiClusteringCommon;
using EnsembleBiclustering;
using Common;
using NMFs;
using AspectAnalyzerCommon.Tools;
using AspectAnalyzerCommon.Experimental;
using HungarianAlgorithm;
using MAPCommon;
using Pierskalla;

namespace AspectAnalyzerCommon
{
    public class ComputingEngine
    {
        public delegate void UpdateLabelDelegate(string Running, string InQueue);
        public delegate void UpdateProgressDelegate(int Percentage);

        /// <summary>
        /// alive counts live workers for the label and status; running counts ThreadArray slots
        /// filled so far; inqueue caches the queue length for the same reports.
        /// </summary>
        private int alive;
        /// <summary>
        /// Set to null when ServeQueue finishes; AddResult recreates it on the next result.
        /// </summary>
        private Queue<BiclusteringTask> ResultsToWrite;
        private Queue<ComputeItem> queue;
        /// <summary>
        /// Set under QueueLock by ServeQueue so a second call returns at once; cleared only after
        /// cleanup ends.
        /// </summary>
        private bool CalculationsInProgress = false;
        private object QueueLock = new object();

        // listener
        private TCPModule listiner = new TCPModule();

        private bool ExitApp = false;

        //threading
        private int running;
        private int inqueue;

        private Thread[] ThreadArray;
        /// <summary>
        /// Shared by all engines; the constructor and SetNewDB replace it according to
        /// Globals.DbMode, and any other mode leaves it unchanged.
        /// </summary>
        public static DBTools DB { get; private set; }
        /// <summary>
        /// When true, the ServeQueue loop calls StopApplication and then clears the flag.
        /// </summary>
        bool AbortThread = false;

        public Matrix CurrentVmatrix { get; set; }

        public UpdateLabelDelegate UpdateLabel;
        public UpdateProgressDelegate UpdateProgress;
        private NodeType Node;

        /// <summary>
        /// AllSteps sums MaxNumberOfSteps of queued NMF tasks, PrecessedSteps accumulates reported
        /// steps, and Percentage is the last value sent to UpdateProgress.
        /// </summary>
        private int AllSteps;
        private int PrecessedSteps;
        private int Percentage;

        public ComputingEngine(NodeType Node)
        {
            switch(Globals.DbMode)
            {
                case SQLMode.SDF:
                {
                    DB = new DBTools(Globals.SDFConnectionString);  
                    break;
                }
                case SQLMode.MSSQL:
                {
                    DB = new DBTools(Globals.source, Globals.DBName, Globals.user, Globals.password, Globals.timeout);
                    break;
                }

            }

            this.Node = Node;

            ResultsToWrite = new Queue<BiclusteringTask>();
        }

        /// <summary>
        /// Rebuilds the shared connection from the current Globals, so changed database settings
        /// take effect only after this call.
        /// </summary>
        public static void SetNewDB()
        {
            switch (Globals.DbMode)
            {
                case SQLMode.SDF:
                    {
                        DB = new DBTools(Globals.SDFConnectionString);
                        break;
                    }
                case SQLMode.MSSQL:
                    {
                        DB = new DBTools(Globals.source, Globals.DBName, Globals.user, Globals.password, Globals.timeout);
                        break;
                    }

            }
        }
        /// <summary>
        /// Saves buffered results one by one while SaveResult returns non-null; on a null it puts
        /// that result back at the tail and stops, leaving it for a later retry. It returns false
        /// only when the connection check fails; a partial write still returns true. Example: five
        /// buffered, the third fails, so two are written, the log reports 5 and 2, and the failed
        /// result now sits behind the fourth and fifth.
        /// </summary>
        public bool WriteResults()
        { 
            bool connected = true;
            int written = 0;
            int count = 0;

            if (DB.ISConnectionProper())
            {
                if (ResultsToWrite != null && ResultsToWrite.Count > 0)
                {
                    count = ResultsToWrite.Count;
                    while (ResultsToWrite.Count > 0)
                    {
                        BiclusteringTask res;
                        lock (QueueLock)
                            res = ResultsToWrite.Dequeue();
                        if (DB.SaveResult(res) != null)
                        {
                            written++;
                        }
                        else
                        {
                            lock (QueueLock)
                                ResultsToWrite.Enqueue(res);
                            break;
                        }
                    }

                    Logger.Log(String.Format("{0} results - Sucessfully write {1} results", count, written), LogTypes.Info, Globals.logfilename);
                }
            }
            else
            {
                connected = false;
            }
            return connected;
        }

        /// <summary>
        /// Null results, such as a failed merge, are dropped; the queue is recreated because
        /// ServeQueue nulls it when it ends.
        /// </summary>
        private void AddResult(BiclusteringTask item)
        {
            if (item == null)
                return;
            lock (QueueLock)
            {
                if(ResultsToWrite == null)
                    ResultsToWrite = new Queue<BiclusteringTask>();
                ResultsToWrite.Enqueue(item);
            }
        }

        /// <summary>
        /// ExitApp also ends the ServeQueue and StatusSender loops; only the first running slots
        /// are aborted, since later slots were never started.
        /// </summary>
        public void StopApplication()
        {
            ExitApp = true;

            if(ThreadArray != null)
            {
                for (int i = 0; i < running; ++i)
                {
                    if (ThreadArray[i] != null && ThreadArray[i].IsAlive)
                    {
                        ThreadArray[i].Abort();
                    }
                }
            }

            listiner.StopListner();
        }

        /// <summary>
        /// Blocks the calling thread until every buffered result is saved, retrying the whole write
        /// after each wait.
        /// </summary>
        private void CheckDataToWrite()
        {
            if (ResultsToWrite != null)
            {
                while (ResultsToWrite.Count > 0)
                {
                    WriteResults();
                    if(ResultsToWrite.Count > 0)//trzeba poczekać aż wróci połączenie
                    {
                        // Waits 60 one-second sleeps, about a minute, before the next attempt.
                        for (int k = 0; k < 60; ++k)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Progress is PrecessedSteps over AllSteps as a whole percent and is reported only when it
        /// rises. Example: AllSteps 400, steps reported 60 then 40 give 15 then 25.
        /// </summary>
        public void ReceiveProgress(int Value)
        {
            PrecessedSteps += Value;
            int p = (int)(((double)PrecessedSteps / (double)AllSteps) * 100.0);
            
            if(UpdateProgress != null && p > Percentage)
            {
                Percentage = p;
                UpdateProgress(Percentage);
            }
        }

        /// <summary>
        /// Dispatches until the queue is empty and no worker is alive, or ExitApp is set. Each pass
        /// first fills slots 0 to NumThreads-1, one item per pass; once every slot is used or the
        /// queue is empty, it scans the started slots, refills finished ones and keeps looping
        /// while any is alive. Afterwards it waits for all workers, flushes the buffer and resets
        /// every counter.
        /// </summary>
        public void ServeQueue()
        {
            int NumThreads = Globals.ThreadNumber;

            lock (QueueLock)
            {
                // Another dispatch is already running; this call does nothing.
                if (CalculationsInProgress)
                    return;
                CalculationsInProgress = true;
            }
            try
            {
                

                lock (QueueLock)
                    if (queue == null)
                        queue = new Queue<ComputeItem>();

                running = 0;
                ThreadArray = new Thread[NumThreads];
                alive = 0;

                // Lets the loop make one pass even with an empty queue; that pass finds no live
                // worker and ends it.
                bool iterate = true;

                PrecessedSteps = 0;
                Percentage = 0;

                if(UpdateProgress != null)
                    UpdateProgress(Percentage);

                while ((queue.Count > 0 || iterate) && !ExitApp)
                {
                    inqueue = queue.Count;
                    // Flushing here blocks all scheduling until the database has accepted every
                    // buffered result.
                    if (ResultsToWrite != null && ResultsToWrite.Count >= Globals.NumberOfCachedResults)
                    {
                        Logger.Log("Checking write", LogTypes.Info, Globals.logfilename);
                        CheckDataToWrite();
                    }

                    // Fill phase: the next unused slot is the one at index running.
                    if (running < NumThreads && queue.Count > 0 && !ExitApp)
                    {
                        ComputeItem task;
                        lock (QueueLock)
                            task = queue.Dequeue();

                        StartSingleThread(ref ThreadArray[running], task, running);
                        ++running;
                        ++alive;
                    }
                    else
                    {
                        int aliveCount = 0;
                        iterate = false;

                        // Reuse phase. Example: two slots started, slot 0 finished and three items
                        // queued, so slot 0 gets the next item and a live slot 1 keeps iterate
                        // true.
                        for (int k = 0; k < NumThreads && k < running; ++k)
                        {
                            if (queue.Count > 0 && (ThreadArray[k] == null || !ThreadArray[k].IsAlive) && !ExitApp)
                            {
                                ComputeItem task;
                                lock (QueueLock)
                                    task = queue.Dequeue();
                                StartSingleThread(ref ThreadArray[k], task, k);
                                ++aliveCount;
                            }
                            else if (ThreadArray[k] != null && ThreadArray[k].IsAlive && !ExitApp)
                            {
                                iterate = true;
                                ++aliveCount;
                            }
                        }
                        alive = aliveCount;
                        Thread.Sleep(Globals.MilisecondsOfWait);
                    }

                    if(AbortThread)
                    {
                        StopApplication();
                        AbortThread = false;
                    }

                    UpdateGUI();
                }
            }
            catch (Exception e)
            {
                // An exception ends dispatching, but the code below still waits for workers,
                // flushes results and resets state.
                Logger.Log(String.Format("Error in Serve Queue. Message: {0}, Stack Trace: {1}", e.Message, e.StackTrace), LogTypes.Error, Globals.logfilename);
            }

            //czekanie na spoczecie się wątków
            bool runsignal = false;
            // Polls every second, recounting live workers into running for the label until none
            // remain.
            while (!runsignal)
            {
                runsignal = true;
                
                running = 0;
                for (int i = 0; i < NumThreads; ++i)
                {
                    if (ThreadArray[i] != null && ThreadArray[i].IsAlive)
                    {
                        ++running;
                        runsignal = false;
                    }

                }
                UpdateGUI();
                Thread.Sleep(1000);
            }

            // Final flush; it blocks until all results are saved.
            if (ResultsToWrite != null && ResultsToWrite.Count > 0)
            {
                CheckDataToWrite();
            }

            // AllSteps returns to zero, so progress for items queued later counts only their own
            // steps.
            alive = 0;
            ResultsToWrite = null;
            lock (QueueLock)
                queue = null;
            inqueue = 0;
            ThreadArray = null;
            running = 0;
            Percentage = 0;
            AllSteps = 0;

            UpdateGUI();

            if (UpdateProgress != null)
                UpdateProgress(0);

            // Cleared last, so a Run message arriving during cleanup does not start a second
            // dispatch.
            CalculationsInProgress = false;
        }


        public void LoadCurrentMatrix(int ID)
        {
            CurrentVmatrix = DB.GetMatrix(ID);
        }

        public bool getCalculationsInProgress()
        {
            return CalculationsInProgress;
        }

        /// <summary>
        /// Creates and starts the worker thread for the item's type and stores it in the caller's
        /// slot through ref. SIMILARITY_JACCARD and unlisted types start nothing, and an exception
        /// is only logged, so the slot keeps its previous null or finished thread and the scheduler
        /// treats it as free.
        /// </summary>
        public void StartSingleThread(ref Thread item, ComputeItem task, int TaskNum)
        {
            try
            {               


                switch (task.type)
                {
                    case ComputeItemsTypes.BiClustering:
                        {
                            // Consensus and triclustering items carry an EnsembleTask; any other
                            // method is cast to NMF, whose output goes through
                            // Custom.GetBiclusters.
                            if (task.method == Methods.CONSENSUS || task.method == Methods.TRICLUSTERING)
                            {
                                EnsembleTask taskObject = (EnsembleTask)task.taskObject;
                                item = new Thread(() => AddResult(taskObject.Compute()));

                                item.Priority = ThreadPriority.BelowNormal;
                                item.Start();
                            }
                            else
                            {
                                NMF taskObject = (NMF)task.taskObject;
                                item = new Thread(() => AddResult(Custom.GetBiclusters(taskObject.Compute(null))));

                                item.Priority = ThreadPriority.BelowNormal;
                                item.Start();
                            }

                            // Only BiClustering starts are followed by this 100 ms pause, which
                            // also holds up the scheduling loop.
                            Thread.Sleep(100);
                            break;
                        }
                    case ComputeItemsTypes.GetBiclusters:
                        {
                           
                            BiclusteringTask taskObject = (BiclusteringTask)task.taskObject;
                            item = new Thread(() => AddResult(Custom.GetBiclusters(taskObject)));

                            item.Priority = ThreadPriority.BelowNormal;
                            item.Start();

                            break;
                        }

                    case ComputeItemsTypes.SIMILARITY_JACCARD:
                        {
                            break;
                        }
                    case ComputeItemsTypes.Merging_TriCluster:
                        {
                            EnsembleTask taskObject = (EnsembleTask)task.taskObject;
                            item = new Thread(() => AddResult(taskObject.Compute()));

                            item.Priority = ThreadPriority.BelowNormal;
                            item.Start();

                            break;
                        }
                    case ComputeItemsTypes.Merging_Hungarian:
                    case ComputeItemsTypes.Merging_Pierskalla:
                        {
                            item = new Thread(() => AddResult(MergeResults(task)));

                            item.Priority = ThreadPriority.BelowNormal;
                            item.Start();

                            break;
                        }
                }

            }
            catch(Exception e)
            {
                Logger.Log(String.Format("Error in executing task. Task: {0}. Message: {1}", task.type, e.Message), LogTypes.Error, Globals.logfilename); 
            }
        }

        /// <summary>
        /// Runs the assignment solver of a Hungarian or Pierskalla merge item over the results in its
        /// Parameters and builds one bicluster per matched tuple from the rows and columns found in at
        /// least half of the tuple's biclusters, as a consensus result of the results' matrix
        /// </summary>
        private BiclusteringTask MergeResults(ComputeItem task)
        {
            try
            {
                List<BiclusteringTask> Results = task.Parameters.Cast<BiclusteringTask>().ToList();
                // Each tuple holds, at position d, an index into the biclusters of Results[d]; the
                // Pierskalla solver is run with Function.Max.
                List<int[]> Tuples = task.type == ComputeItemsTypes.Merging_Hungarian ? ((Munkres)task.taskObject).Run() : ((PierskallaMAP)task.taskObject).Run(Function.Max);
                // The merged task uses the first result's data matrix; an empty Parameters list
                // throws here and the merge returns null.
                BiclusteringTask Merged = new BiclusteringTask(Results[0].DataMatrix, Methods.CONSENSUS);

                foreach (int[] Tuple in Tuples)
                {
                    List<Bicluster> Matched = new List<Bicluster>();
                    for (int d = 0; d < Tuple.Length; d++)
                    {
                        List<Bicluster> Biclusters = Results[d].GetBiclusters();
                        // Indices past a result's bicluster count are skipped, so a tuple can
                        // contribute fewer biclusters than results.
                        if (Tuple[d] < Biclusters.Count)
                            Matched.Add(Biclusters[Tuple[d]]);
                    }

                    // The majority is taken over the biclusters actually matched. Example: row
                    // sets {1,2}, {2,3}, {2} give 2 three times and 1 and 3 once each; 2·3 ≥ 3
                    // keeps 2, 2·1 ≥ 3 fails, so Rows is {2}.
                    int[] Rows = InAtLeastHalf(Matched.Select(b => b.cluster1).ToList());
                    int[] Columns = InAtLeastHalf(Matched.Select(b => b.cluster2).ToList());
                    // A tuple whose majority rows or columns are empty adds no bicluster.
                    if (Rows.Length > 0 && Columns.Length > 0)
                        Merged.FoundedBiclusters.Add(new Bicluster(null, Rows, Columns));
                }

                Merged.PostProcessingTask();
                return Merged;
            }
            catch (Exception e)
            {
                Logger.Log(String.Format("Error in merging results. Task: {0}. Message: {1}", task.type, e.Message), LogTypes.Error, Globals.logfilename);
                return null;
            }
        }

        /// <summary>
        /// Returns ascending distinct values present in at least half the lists; an empty input
        /// yields an empty array, and a value repeated within one list counts once per occurrence.
        /// </summary>
        private static int[] InAtLeastHalf(List<List<int>> Clusters)
        {
            return Clusters.SelectMany(c => c).GroupBy(i => i).Where(g => 2 * g.Count() >= Clusters.Count).Select(g => g.Key).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Only the NMF family of methods enqueues anything; other methods are ignored. The matrix
        /// is loaded from the database while QueueLock is held.
        /// </summary>
        public void AddTaskToQueue(Methods method, int AspectsNb, int Vmatrix, List<Tuple<MethodsParameters, object>> Params)
        {
            lock (QueueLock)
            {
                if (queue == null)
                    queue = new Queue<ComputeItem>();
                switch (method)
                {                
                    case Methods.LEAST_SQUARE_ERROR:
                    case Methods.PLSA:
                    case Methods.KULLBACK_LIEBER:
                    case Methods.NonSmooth_KULLBACK_LIEBER:
                    case Methods.FABIA:
                    {
                        NMF nmf = NMF.GetNMFByMethod(method, DB.GetMatrix(Vmatrix));
                        nmf.ParseParameters(Params);
                        // Applied after Params, so AspectsNb overrides any bicluster count given
                        // there.
                        nmf.ParseParameters(new List<Tuple<MethodsParameters, object>>() { new Tuple<MethodsParameters, object>(MethodsParameters.NumberOfBiClusters, AspectsNb) });
                        nmf.SendInfo = ReceiveProgress;
                        AllSteps += nmf.MaxNumberOfSteps;
                        nmf.Features.Add(new FeatureResult(FetureType.BiclusterCount, AspectsNb));

                        ComputeItem item = new ComputeItem(nmf, ComputeItemsTypes.BiClustering);
                        item.UC = false;

                        queue.Enqueue(item);

                        inqueue = queue.Count;

                        UpdateGUI();

                        break;
                    }
 
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only NMF tasks get the progress callback and add to AllSteps; other task kinds run
        /// without affecting the percentage.
        /// </summary>
        public void AddBiclusteringResultToQueue(BiclusteringTask task, ComputeItemsTypes type, Methods method)
        {
            lock (QueueLock)
            {
                if (queue == null)
                    queue = new Queue<ComputeItem>();

                NMF nmf = task as NMF;
                if (nmf != null)
                {
                    nmf.SendInfo = ReceiveProgress;
                    AllSteps += nmf.MaxNumberOfSteps;
                }

                ComputeItem item = new ComputeItem(task, type) { method = method };
                queue.Enqueue(item);

                inqueue = queue.Count;
                UpdateGUI();
            }
        }

        /// <summary>
        /// Removes the steps of dropped NMF items from AllSteps so the percentage stays relative to
        /// remaining work; tasks already running are unaffected.
        /// </summary>
        public void ClearQueue()
        {
            lock (QueueLock)
            {
                if (queue != null)
                {
                    foreach (ComputeItem item in queue)
                        if (item.taskObject is NMF)
                            AllSteps -= ((NMF)item.taskObject).MaxNumberOfSteps;
                    queue.Clear();
                    inqueue = queue.Count;
                }
            }

            UpdateGUI();
        }

        private void UpdateGUI()
        {
            if(UpdateLabel != null)
            {
                UpdateLabel(String.Format("{0} tasks running", alive), String.Format("{0} tasks in queue",inqueue));
            }
        }

        /// <summary>
        /// Starts the status thread and the TCP listener on TaskPort, with queue_ReceiveCompleted
        /// handling each received buffer.
        /// </summary>
        public void InitializeQueues()
        {
            Thread network = new Thread(() => StatusSender());

            network.Start();

            listiner.StartReceive(queue_ReceiveCompleted, Globals.TaskPort);
            
        }

        /// <summary>
        /// Sends counters read without the lock to the master every five seconds until ExitApp is
        /// set.
        /// </summary>
        private void StatusSender()
        {
            while (!ExitApp)
            {
                BiClusteringUtils.SendTCPMessage(new MessageStatus() { Timestamp = DateTime.Now, NodeName = Globals.NodeName, type = MessageType.Status, CalculationInProgress = getCalculationsInProgress(), InQueue = inqueue, Running = alive, Percentage = Percentage, Node = Node }, Globals.MasterIP, Globals.SlaveManagerPort);

                Thread.Sleep(5000);
            }
        }

        private void queue_ReceiveCompleted(byte[] data, string RemoteAddr)
        {
            try
            {
                if (data != null && data.Length != 0)
                {
                    BinaryFormatter rdr = new BinaryFormatter() { Binder = new MessageBinder() };
                    MemoryStream stream = new MemoryStream(data);
                    MessageValue Msq = (MessageValue)rdr.Deserialize(stream);
                    // Shutdown, Restart and Config messages are acted on only when they come from
                    // Globals.MasterIP; other types are accepted from any address. Any exception
                    // while decoding or handling is logged and the message dropped.
                    if (RemoteAddr == Globals.MasterIP || (Msq.type != MessageType.Shutdown && Msq.type != MessageType.Restart && Msq.type != MessageType.Config))
                        CEChanged(Msq);
                }
            }
            catch (Exception ex)
            {
                Common.Logger.Log(ex.Message, LogTypes.Error, Globals.logfilename);
            }
        }

        private void CEChanged(MessageValue Msq)
        {
            switch (Msq.type)
            {
                case MessageType.AddQueue:
                    {
                        MessageTask mt = Msq as MessageTask;

                        AddBiclusteringResultToQueue(mt.taskToCompute, mt.TaskType, mt.Method);
                        
                        break;
                    }
                case MessageType.Run:
                    {

                        // ServeQueue rechecks the flag under lock, so a Run racing with a start
                        // only produces a thread that returns at once.
                        if (!getCalculationsInProgress())
                        {
                            Thread srv = new Thread(() => ServeQueue());
                            srv.Start();
                        }
                        break;
                    }
                    
                case MessageType.Clear:
                    {
                        ClearQueue();
                    }
                    break;

                case MessageType.GetConfig:
                    {
                        BiClusteringUtils.SendTCPMessage(new MessageConfig() { LogFile = Globals.logfilename, MasterIP = Globals.MasterIP, NumOfCachedRes = Globals.NumberOfCachedResults, DBSource = Globals.source, DBName = Globals.DBName, Timestamp = DateTime.Now, type = MessageType.Config, NodeName = Globals.NodeName }, Globals.MasterIP, Globals.SlaveManagerPort);
                        break;
                    }
                case MessageType.Shutdown:
                    {
                        Process.Start("shutdown", "/s /t 0");
                        break;
                    }
                case MessageType.Restart:
                    {
                        Process.Start("shutdown", "/r /t 0");
                        break;
                    }
                case MessageType.Config:
                    {
                        // Overwrites Globals only; the existing DB connection keeps its old
                        // settings until SetNewDB is called.
                        MessageConfig Mv = Msq as MessageConfig;
                        Globals.logfilename = Mv.LogFile;
                        Globals.MasterIP = Mv.MasterIP;
                        Globals.NumberOfCachedResults = Mv.NumOfCachedRes;
                        Globals.source = Mv.DBSource;
                        Globals.DBName = Mv.DBName;
                        break;
                    }
                default:
                {
                    break;
                }
            }
        }
 
        /// <summary>
        /// Enqueues the item as given, without wiring progress or adding to AllSteps.
        /// </summary>
        public void AddItemToCompute(ComputeItem NewTask)
        {
            lock (QueueLock)
            {
                if (queue == null)
                    queue = new Queue<ComputeItem>();
                queue.Enqueue(NewTask);
                inqueue = queue.Count;
                UpdateGUI();
            }
        }
    }
}
