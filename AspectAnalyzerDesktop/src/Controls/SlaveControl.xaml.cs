/*
 * A WPF panel for watching and driving worker nodes over TCP. The listener passes raw bytes to
 * queue_ReceiveCompleted, which deserializes a MessageValue and posts it to the UI thread. There,
 * ListChanged updates or adds a row in SlaveList, keyed by node name, or stores that sender's
 * configuration in SlaveConfigList. A polling thread started by the constructor recomputes the
 * running and queued totals once a second whenever ListChanged has set NeedsRefresh. Buttons send
 * Run, Clear or Config messages to the rows or configurations. The automatic mode, on a
 * thread-pool thread, loads every task from the database and deals them out to checked rows until
 * none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Common;
using AspectAnalyzerCommon;
using AspectAnalyzerCommon.Tools;
using Fenestra;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for SlaveControl.xaml
    /// </summary>
    public partial class SlaveControl : UserControl
    {
        /// <summary>
        /// Maps each node type to the pack URI of its grid icon; it is filled in the constructor. A
        /// status message whose node type is missing here throws KeyNotFoundException: for a known
        /// row it is logged by ListChanged, and for a new row the inner empty catch drops the row.
        /// </summary>
        Dictionary<NodeType, string> NodeIcons = new Dictionary<NodeType, string>();
        /// <summary>
        /// Per-sender configuration received in Config messages, looked up with Contains and
        /// LastIndexOf, so matching depends on how SlaveConfiguration compares instances.
        /// </summary>
        List<SlaveConfiguration> SlaveConfigList = new List<SlaveConfiguration>();
        TCPModule listiner = new TCPModule();
        /// <summary>
        /// Count of received messages; size and sizeSent below are running byte totals received and
        /// sent, shown through GetBetterLook.
        /// </summary>
        int msqCountVar = 0;
        long size = 0;
        long sizeSent = 0;
        /// <summary>
        /// The only exit condition of the RefreshData loop; nothing in this control sets it, so the
        /// owner must set it before shutdown.
        /// </summary>
        public bool ExitApplication;
        /// <summary>
        /// Set by ListChanged after each handled message, and cleared only inside the UI-thread
        /// work that RefreshData posts.
        /// </summary>
        bool NeedsRefresh = false;
        int InQueue = 0;
        int Running = 0;
        /// <summary>
        /// Row under the context menu, captured when the menu opens and read by the menu handlers.
        /// </summary>
        SlaveListItem SelectedNode;
        /// <summary>
        /// Ends the automaticManager loop; that loop sets it when the queue empties and resets it
        /// to false on exit so a later click can run again.
        /// </summary>
        bool StopAutomatic = false;
        /// <summary>
        /// Written by SlaveList_MouseDown, and read and reset by SlaveList_SelectionChanged, so
        /// only a right-button selection opens the node menu.
        /// </summary>
        bool RightButtonClicked;

        public SlaveControl()
        {
            InitializeComponent();
            SlaveList.CanUserAddRows = false;
            // A foreground thread, so it keeps the process alive until ExitApplication becomes
            // true.
            new System.Threading.Thread(() => RefreshData()).Start();
            NodeIcons[NodeType.Desktop] = "/AspectAnalyzerDesktop;component/Graphics/pc.png";
            NodeIcons[NodeType.Service] = "/AspectAnalyzerDesktop;component/Graphics/services-icon.jpg";
            NodeIcons[NodeType.Server] = "/AspectAnalyzerDesktop;component/Graphics/server.png";
            // The listener starts last, after NodeIcons is filled, because ListChanged reads the
            // icons for the first status message.
            listiner.StartReceive(queue_ReceiveCompleted, AspectAnalyzerCommon.Globals.SlaveManagerPort);
        }

        private void RefreshData()
        {
            while (!ExitApplication)
            {
                if (NeedsRefresh)
                {
                    // Runs at ContextIdle on the UI thread, which owns the grid. The flag is
                    // cleared only when this runs, so while it waits the loop may post it again on
                    // the next tick.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(delegate
                    {
                        Running = 0;
                        InQueue = 0;
                        for (int i = 0; i < SlaveList.Items.Count; i++)
                        {
                            SlaveListItem item = SlaveList.Items[i] as SlaveListItem;
                            Running += item.RUNNING;
                            InQueue += item.INQUEUE;
                        }
                        // SlaveListItem raises no change notifications, so edited rows appear in
                        // the grid only after this refresh.
                        SlaveList.Items.Refresh();
                        lblRunningTasks.Content = Running;
                        lblTasksInQueue.Content = InQueue;
                        NeedsRefresh = false;
                    }));
                }
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Scales by powers of 1024 and rounds to two decimals using the current culture's number
        /// format. For example, 1536 gives "1.5 kB", 1023 gives "1023 B" and 1048576 gives "1 MB".
        /// Negative values take the byte branch.
        /// </summary>
        private string GetBetterLook(long bytes)
        {
            if (bytes < 1024L) return bytes.ToString() + " B";
            else if (bytes < 1048576L) return (Math.Round((((double)bytes / 1024d)), 2)).ToString() + " kB";
            else if (bytes < 1073741824L) return (Math.Round((((double)bytes / (1024d * 1024d))), 2)).ToString() + " MB";
            else return (Math.Round((((double)bytes / (1024d * 1024d * 1024d))), 2)).ToString() + " GB";
        }

        private void lblSizeSentUpdate(long Size)
        {
            // The total is changed only on the UI thread, so this can be called from the
            // automatic-mode thread as well as from click handlers.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(delegate
            {
                sizeSent += Size;
                lblSizeSend.Content = GetBetterLook(sizeSent);
            }));
        }

        /// <summary>
        /// Runs on the UI thread, posted by queue_ReceiveCompleted. Every message is counted and
        /// sized, even one with an empty sender address, but only one with an address can change
        /// rows or configuration.
        /// </summary>
        private void ListChanged(MessageValue msq, long msqSize, string RemoteAddr)
        {
            try
            {
                bool found = false;
                lblMsqCount.Content = (++msqCountVar).ToString();
                size += msqSize;
                lblSize.Content = GetBetterLook(size);
                if (RemoteAddr.Length > 0)
                {
                    if (msq.type == MessageType.Status)
                    {
                        // A status-typed message that is not a MessageStatus leaves info null; the
                        // next access throws and is logged by the outer catch.
                        MessageStatus info = msq as MessageStatus;
                        for (int i = 0; i < SlaveList.Items.Count; i++)
                        {
                            SlaveListItem item = SlaveList.Items[i] as SlaveListItem;
                            // Rows are matched by node name, not by address. A matched row keeps
                            // its IP and PROGRESS and gets the local time, while a new row takes
                            // CalculationInProgress and the message's own timestamp.
                            if (msq.NodeName.CompareTo(item.NODENAME) == 0)
                            {
                                item.INQUEUE = info.InQueue;
                                item.RUNNING = info.Running;
                                item.TIMESTAMP = DateTime.Now;
                                item.TYPE = NodeIcons[info.Node];
                                item.PERCENTAGE = info.Percentage;
                                item.NODENAME = info.NodeName;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            try
                            {
                                SlaveListItem item = new SlaveListItem();
                                item.IP = RemoteAddr;
                                item.PROGRESS = info.CalculationInProgress;
                                item.INQUEUE = info.InQueue;
                                item.RUNNING = info.Running;
                                item.TIMESTAMP = msq.Timestamp;
                                item.TYPE = NodeIcons[info.Node];
                                item.CHECKED = true;
                                item.PERCENTAGE = info.Percentage;
                                item.NODENAME = info.NodeName;
                                SlaveList.Items.Add(item);
                                // A newly seen node is asked for its configuration on the task
                                // port; its reply comes back as a Config message and is handled by
                                // the branch below.
                                MessageValue getConfig = new MessageValue() { Timestamp = DateTime.Now, type = MessageType.GetConfig };
                                lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(getConfig, RemoteAddr, AspectAnalyzerCommon.Globals.TaskPort));
                            }
                            catch { }
                        }
                    }
                    else if (msq.type == MessageType.Config)
                    {
                        MessageConfig cfg = msq as MessageConfig;
                        // The sender's address identifies the entry. A new address is appended,
                        // then LastIndexOf finds the stored entry so that its fields are
                        // overwritten in either case.
                        SlaveConfiguration conf = new SlaveConfiguration(RemoteAddr);
                        if (!SlaveConfigList.Contains(conf))
                            SlaveConfigList.Add(conf);
                        int index = SlaveConfigList.LastIndexOf(conf);
                        SlaveConfigList[index].LogFile = cfg.LogFile;
                        SlaveConfigList[index].MasterIP = cfg.MasterIP;
                        SlaveConfigList[index].NumOfCachedResults = cfg.NumOfCachedRes;
                        SlaveConfigList[index].DBSource = cfg.DBSource;
                        SlaveConfigList[index].DBName = cfg.DBName;
                    }
                }
                // Reached for every message that threw nothing, so the next RefreshData tick
                // recomputes totals and redraws the grid.
                NeedsRefresh = true;
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message, LogTypes.Error);
            }
        }

        /// <summary>
        /// Listener callback with the raw payload and sender address; null or empty payloads are
        /// ignored, and deserialization errors are logged.
        /// </summary>
        private void queue_ReceiveCompleted(byte[] data, string RemoteAddr)
        {
            try
            {
                if (data != null && data.Length > 0)
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    bf.Binder = new MessageBinder();
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(data);
                    // The formatter resolves types through MessageBinder.
                    MessageValue msqResult = (MessageValue)bf.Deserialize(ms);
                    long msqSize = data.LongLength;
                    // This overload passes msqResult, then msqSize and RemoteAddr from the array,
                    // as ListChanged's three arguments. The extra thread only posts the call, at
                    // Background priority.
                    new System.Threading.Thread(() => this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action<MessageValue, long, string>(ListChanged), msqResult, new object[] { msqSize, RemoteAddr })).Start();
                }
            }
            catch (Exception exc)
            {
                Logger.Log(exc.Message, LogTypes.Error);
            }
        }

        public void CloseListner()
        {
            // Stops only the TCP listener; the refresh thread ends separately through
            // ExitApplication.
            listiner.StopListner();
        }

        private void NodeMenu_Run(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(SelectedNode.IP);
        }
        private void NodeMenu_Pause(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Not implemented yet");
        }
        private void NodeMenu_Stop(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Not implemented yet");
        }
        private void NodeMenu_Clear(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(SelectedNode.IP);
        }
        private void NodeMenu_Settings(object sender, RoutedEventArgs e)
        {
            // The dialog opens modally, and no node or configuration is passed to it.
            Forms.SlaveSettings ss = new Forms.SlaveSettings();
            ss.ShowDialog();
        }
        private void NodeMenu_SpecifiyTask(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Not implemented yet");
        }

        private void SlaveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null)
            {
                DataGrid grid = sender as DataGrid;
                // The menu is built only for a single-row selection made with the right button, as
                // reported by SlaveList_MouseDown.
                if (grid != null && grid.SelectedItems != null && grid.SelectedItems.Count == 1 && RightButtonClicked)
                {
                    SelectedNode = grid.SelectedItems[0] as SlaveListItem;
                    ContextMenu myMenu = new ContextMenu();
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = "Run";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_Run);
                    myMenu.Items.Add(menuItem);
                    menuItem = new MenuItem();
                    menuItem.Header = "Pause";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_Pause);
                    myMenu.Items.Add(menuItem);
                    menuItem = new MenuItem();
                    menuItem.Header = "Stop";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_Stop);
                    myMenu.Items.Add(menuItem);
                    menuItem = new MenuItem();
                    menuItem.Header = "Clear";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_Clear);
                    myMenu.Items.Add(menuItem);
                    menuItem = new MenuItem();
                    menuItem.Header = "Settings";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_Settings);
                    myMenu.Items.Add(menuItem);
                    menuItem = new MenuItem();
                    menuItem.Header = "Specifiy Task";
                    menuItem.Click += new RoutedEventHandler(NodeMenu_SpecifiyTask);
                    myMenu.Items.Add(menuItem);
                    myMenu.Closed += new RoutedEventHandler(OnNodeMenuClosing);
                    // The menu is attached to the grid and opened in code; OnNodeMenuClosing
                    // detaches it so it does not reappear on other clicks.
                    this.SlaveList.ContextMenu = myMenu;
                    this.SlaveList.ContextMenu.IsOpen = true;
                }
                // Clearing the selection lets a right click on the same row fire SelectionChanged
                // again. The nested event this raises sees no selected rows and builds no menu.
                grid.UnselectAll();
                RightButtonClicked = false;
            }
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            // A Run message goes to every checked row's address on the task port; each returned
            // byte count is added to the sent total.
            for (int i = 0; i < SlaveList.Items.Count; i++)
            {
                SlaveListItem item = SlaveList.Items[i] as SlaveListItem;
                if (item.CHECKED)
                {
                    MessageValue ms = new MessageValue();
                    ms.Timestamp = DateTime.Now;
                    ms.type = MessageType.Run;
                    lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(ms, item.IP, AspectAnalyzerCommon.Globals.TaskPort));
                }
            }
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as btnPlay_Click, with a Clear message.
            for (int i = 0; i < SlaveList.Items.Count; i++)
            {
                SlaveListItem item = SlaveList.Items[i] as SlaveListItem;
                if (item.CHECKED)
                {
                    MessageValue ms = new MessageValue();
                    ms.Timestamp = DateTime.Now;
                    ms.type = MessageType.Clear;
                    lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(ms, item.IP, AspectAnalyzerCommon.Globals.TaskPort));
                }
            }
        }

        private void btnAutomatic_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.ThreadStart ts;
            ts = () => automaticManager();

            // automaticManager runs on a thread-pool thread. EndInvoke rethrows any exception from
            // it, which is then logged here rather than lost.
            ts.BeginInvoke(iar =>
            {
                try
                {
                    ts.EndInvoke(iar);
                }
                catch (Exception exc)
                {
                    Logger.Log(exc.Message, LogTypes.Error);
                }
            },
            null);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            foreach (SlaveConfiguration sc in SlaveConfigList)
            {
                // Sends each stored configuration back to its node, but with MasterIP taken from
                // this machine's Globals and NumOfCachedRes fixed at 1, not the values the node
                // reported.
                MessageConfig mc = new MessageConfig() { Timestamp = DateTime.Now, type = MessageType.Config, LogFile = sc.LogFile, MasterIP = AspectAnalyzerCommon.Globals.MasterIP, NumOfCachedRes = 1, DBSource = sc.DBSource, DBName = sc.DBName };
                lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(mc, sc.IP, AspectAnalyzerCommon.Globals.TaskPort));
            }
        }

        private void btnTask_Click(object sender, RoutedEventArgs e)
        {

        }

        private void OnNodeMenuClosing(object sender, RoutedEventArgs e)
        {
            SlaveList.ContextMenu = null;
        }

        /// <summary>
        /// Counts distinct IDs over a snapshot of the queue; for example, IDs 4, 4, 7 give 2.
        /// </summary>
        private int GetNumberOfDistinctIDsInQueue(Queue<ItemToCompute> queue)
        {
            List<int> mapIDs = new List<int>();
            foreach (ItemToCompute item in queue.ToArray())
            {
                if (!mapIDs.Contains(item.ID))
                {
                    mapIDs.Add(item.ID);
                }
            }
            return mapIDs.Count;
        }

        private MessageTask ProduceMessageTask(ItemToCompute item)
        {
            // Builds the factorization object for the item's method from the stored matrix for its
            // ID, then sets its bicluster count to item.Aspects.
            NMFs.NMF nmf = NMFs.NMF.GetNMFByMethod(item.Method, ComputingEngine.DB.GetMatrix(item.ID));
            nmf.ParseParameters(new List<Tuple<BiClusteringCommon.MethodsParameters, object>>() { new Tuple<BiClusteringCommon.MethodsParameters, object>(BiClusteringCommon.MethodsParameters.NumberOfBiClusters, item.Aspects) });
            // Wrapped as an AddQueue task stamped with this node's name; the receiving node is
            // expected to queue it.
            return new MessageTask() { Timestamp = DateTime.Now, NodeName = Globals.NodeName, type = MessageType.AddQueue, TaskType = ComputeItemsTypes.BiClustering, Method = item.Method, taskToCompute = nmf };
        }

        private void automaticManager()
        {
            bool useAll = false;
            TimeSpan shortDelay = new TimeSpan(0, 0, 30);

            // The task list is loaded once, when the run starts, so later database changes are not
            // seen. Tasks are enqueued per matrix in list order, with method codes 0, 2, 1, 3 and
            // numOfBics passed for each. A null bicluster count makes .Value throw, which ends the
            // run and is logged by btnAutomatic_Click.
            List<DataListItem> allMaps = ComputingEngine.DB.GetVmatrixList();
            List<ItemToCompute> tasksAll = new List<ItemToCompute>();
            Queue<ItemToCompute> tasks = new Queue<ItemToCompute>();
            int numOfBics = 10;
            foreach (DataListItem item in allMaps)
            {
                tasksAll.AddRange(ComputingEngine.DB.GetAllTasksForID(item._ID, numOfBics, ComputingEngine.DB.GetNumberOfBiclusters(item._ID).Value, new List<int>() { 0, 2, 1, 3 }));
            }
            tasksAll.ForEach(item => tasks.Enqueue(item));

            int numberOfTasksPerList = 3;

            while (!StopAutomatic)
            {
                // The grid's items belong to the UI thread, which adds to them, so they are copied
                // there.
                List<SlaveListItem> nodes = this.Dispatcher.Invoke(() => SlaveList.Items.Cast<SlaveListItem>().ToList());
                // Compared with the count after the pass to tell whether any task was handed out.
                int tasksBefore = tasks.Count;
                for (int i = 0; i < nodes.Count; i++)
                {
                    SlaveListItem item = nodes[i];
                    if (item.CHECKED)
                    {
                        ItemToCompute newTask = null;
                        if (useAll)
                        {
                            List<int> mapsSent = new List<int>();

                            bool stopWhile = true;
                            while (stopWhile && tasks.Count > 0)
                            {
                                // INQUEUE changes only when a status message updates this same row
                                // object, so the loop keeps sending, one task a second, until such
                                // a report shows at least numberOfTasksPerList queued.
                                if (item.INQUEUE < numberOfTasksPerList)
                                {
                                    newTask = tasks.Dequeue();
                                    if (!mapsSent.Contains(newTask.ID))
                                    {
                                        mapsSent.Add(newTask.ID);
                                    }
                                    lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(ProduceMessageTask(newTask), item.IP, Globals.TaskPort));
                                    System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                                }
                                else
                                {
                                    stopWhile = false;
                                }
                            }
                        }
                        else
                        {
                            // Each checked row gets one task per pass, whatever its queue length.
                            // With 3 checked rows and 10 tasks, passes send 3, 3, 3 and 1 back to
                            // back, since a pass that sent something is not followed by a delay.
                            if (tasks.Count > 0)
                            {
                                newTask = tasks.Dequeue();
                                lblSizeSentUpdate(BiClusteringCommon.BiClusteringUtils.SendTCPMessage(ProduceMessageTask(newTask), item.IP, Globals.TaskPort));
                            }
                        }
                    }
                }
                if (tasks.Count == 0)
                {
                    // Ends the loop after the pass that empties the queue; the flag is reset after
                    // the loop.
                    StopAutomatic = true;
                }
                else
                {
                    // Also waits when no checked node took a task, instead of trying again at once.
                    if (useAll || tasks.Count == tasksBefore)
                    {
                        System.Threading.Thread.Sleep(shortDelay);
                    }
                }
            }

            StopAutomatic = false;
        }

        /// <summary>
        /// Keeps, for each distinct method, the task with the lowest MSR value; on ties the first
        /// one in input order wins. For example, method A with values 0.4, 0.2, 0.2 keeps the
        /// second task. First() cannot fail, because each method comes from Input. Empty input
        /// gives an empty list.
        /// </summary>
        private List<BiClusteringCommon.BiclusteringTask> FilterResult(List<BiClusteringCommon.BiclusteringTask> Input)
        {
            List<BiClusteringCommon.BiclusteringTask> result = new List<BiClusteringCommon.BiclusteringTask>();
            foreach (BiClusteringCommon.Methods method in Input.Select(s => s.Method).Distinct().ToList())
            {
                List<BiClusteringCommon.BiclusteringTask> filmethod = Input.FindAll(q => q.Method == method);
                double min = double.MaxValue;
                BiClusteringCommon.BiclusteringTask minTask = filmethod.First();
                foreach (var item in filmethod)
                {
                    double val = item.GetFeatureValue(BiClusteringCommon.FetureType.MSR);
                    if (val < min)
                    {
                        min = val;
                        minTask = item;
                    }
                }
                result.Add(minTask);
            }
            return result;
        }

        private void SlaveList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any other button clears the flag, so a left-click selection never opens the node
            // menu.
            if (e.ChangedButton == MouseButton.Right)
                RightButtonClicked = true;
            else
                RightButtonClicked = false;
        }
    }

    /// <summary>
    /// One grid row per node, written by ListChanged and read by RefreshData and automaticManager.
    /// It has plain properties without change notification, so display updates depend on
    /// Items.Refresh.
    /// </summary>
    class SlaveListItem
    {
        private string _IP = "";
        private bool _Checked = false;
        private bool _InProgress = false;
        private int _Running = 0;
        private int _InQueue = 0;
        private DateTime _Timestamp = DateTime.Now;
        /// <summary>
        /// The default icon is the same one NodeIcons uses for Desktop nodes.
        /// </summary>
        private string _Type = "/AspectAnalyzerDesktop;component/Graphics/pc.png";
        private string _NodeName = "";
        private int _Percentage = 0;

        public bool PROGRESS
        {
            get { return _InProgress; }
            set { _InProgress = value; }
        }

        public int PERCENTAGE
        {
            get { return _Percentage; }
            set { _Percentage = value; }
        }

        public int RUNNING
        {
            get { return _Running; }
            set { _Running = value; }
        }

        public int INQUEUE
        {
            get { return _InQueue; }
            set { _InQueue = value; }
        }

        public DateTime TIMESTAMP
        {
            get { return _Timestamp; }
            set { _Timestamp = value; }
        }
        public string TYPE
        {
            get { return _Type; }
            set { _Type = value; }
        }
        public bool CHECKED
        {
            get { return _Checked; }
            set { _Checked = value; }
        }
        public string IP
        {
            get { return _IP; }
            set { _IP = value; }
        }
        public string NODENAME
        {
            get { return _NodeName; }
            set { _NodeName = value; }
        }
        /// <summary>
        /// Derived from PROGRESS and read-only: green hex when a calculation is in progress, red
        /// otherwise.
        /// </summary>
        public string PROGRESSCOLOR
        {
            get
            {
                if (_InProgress)
                    return "#00FF00";
                else
                    return "#FF0000";
            }
        }
    }
}
