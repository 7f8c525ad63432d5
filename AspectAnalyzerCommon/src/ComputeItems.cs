/*
 * Defines the unit of work the computing engine queues, the process-wide settings it reads, and
 * the serializable message bodies sent over TCP between this node and the master. A ComputeItem
 * pairs a task object with the kind of work to run on it, and that kind decides which type the
 * task object is cast to. Globals holds the database, port, caching and threading settings, some
 * of which a received config message overwrites at run time. MessageTask carries a task to
 * enqueue, MessageStatus reports queue and progress counters, and MessageConfig both reports and
 * replaces settings.
 */
using System;
using System.Collections.Generic;

using Common;
using BiClusteringCommon;


namespace AspectAnalyzerCommon
{
    /// <summary>
    /// The runtime type of taskObject must match what the engine casts for the given type:
    /// EnsembleTask, NMF, BiclusteringTask, or a Munkres or PierskallaMAP solver for merges.
    /// </summary>
    public class ComputeItem
    {
        public object taskObject { get; private set; }
        public ComputeItemsTypes type { get; private set; }

        public Methods method { get; set; }

        /// <summary>
        /// For Hungarian and Pierskalla merges this holds BiclusteringTask results, in the order
        /// the solver's tuple positions refer to.
        /// </summary>
        public List<object> Parameters { get; private set; }

        /// <summary>
        /// Defaults to true; items built by the engine's AddTaskToQueue set it to false.
        /// </summary>
        public bool UC { get; set; }

        public ComputeItem(object taskObject, ComputeItemsTypes type)
        {
            this.taskObject = taskObject;
            this.type = type;
            this.Parameters = new List<object>();
            this.UC = true;
        }
    }

    public static class Globals
    {
        public static string NodeName;

        public static string logfilename = "log.txt";

        public static string MasterIP = "203.0.113.20";
        /// <summary>
        /// Once this many finished results are buffered, the engine stops dispatching and flushes
        /// them to the database.
        /// </summary>
        public static int NumberOfCachedResults = 100;

        public static int TaskPort = 5001;
        public static int SlaveManagerPort = 5002;

        public static string source = "dbserver.example";
        public static string user = "SRUser";
        public static string password = "<password>";
        public static string DBName = "Geconii2";
        public static int timeout = 3600;
        /// <summary>
        /// Sleep between scheduling polls in ServeQueue.
        /// </summary>
        public static int MilisecondsOfWait = 1;

        public static string SDFConnectionString = "Data Source=|DataDirectory|\\Data\\AspectAnalyzer.sdf; Max Database Size=4091";

        public static SQLMode DbMode = SQLMode.MSSQL;

        public static int LogPort = 5000;

        /// <summary>
        /// Size of the worker thread array, so the maximum number of tasks computed at once.
        /// </summary>
        public static int ThreadNumber = 1;
    }

    [Serializable]
    public class MessageTask : MessageValue
    {
        public Methods Method;
        public BiclusteringTask taskToCompute;
        public ComputeItemsTypes TaskType;
    }

    [Serializable]
    public class MessageStatus : MessageValue
    {
        public bool CalculationInProgress;
        public int InQueue;
        public int Running;
        public int Percentage;
        public NodeType Node;
    }

    [Serializable]
    public class MessageUpdate : MessageValue
    {
        public List<string> Files = new List<string>();
        public string UpdateSource;
        public string Path;
        public string Arguments;
        public string ServiceName;
        public string ServiceExec;
    }

    [Serializable]
    public class MessageConfig : MessageValue
    {
        public string LogFile;
        public string MasterIP;
        public int NumOfCachedRes;
        //database connection

        public string DBSource;
        public string DBName;
    }

}
