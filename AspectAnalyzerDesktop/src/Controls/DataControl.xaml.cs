/*
 * Lets the user drill through stored data in three levels: matrices (mode 1), results of one
 * matrix grouped by method and K (mode 2), and detailed results for one method and K (mode 3).
 * Each level swaps its own column set from GUI into the DataList grid. Rows load from
 * ComputingEngine.DB on a pool thread and are posted back to the UI thread, with ManageAnimation
 * Show and Hide around the load. Vmatrix, Method and K carry the selection from one level to the
 * next, so they must be set before the deeper level loads. Load buttons gather results of a single
 * matrix into LoadedResults, which Merge passes to a settings dialog.
 */
using AspectAnalyzerCommon;
using AspectAnalyzerCommon.Tools;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for DataControl.xaml
    /// </summary>
    public partial class DataControl : UserControl
    {
        /// <summary>
        /// Type of the callback that receives a rendered matrix brush; it is only invoked through
        /// the Dispatcher, after a double-click load.
        /// </summary>
        public delegate void LoadNewMatrixToGUIDelegate(Brush data);
        public delegate void ManageAnimationDelegate(AnimationAction action);
        /// <summary>
        /// Set by the host; every background load calls it with Show before the work and Hide after
        /// it, always posted to the UI thread.
        /// </summary>
        public ManageAnimationDelegate ManageAnimation;
        /// <summary>
        /// Column sets keyed by mode 1 to 3, built once in the constructor. The same column objects
        /// are re-added on every switch. This works because UpdateUI clears DataList.Columns first,
        /// so no column is ever in the grid twice.
        /// </summary>
        private Dictionary<int, List<DataGridColumn>> GUI = new Dictionary<int, List<DataGridColumn>>();
        /// <summary>
        /// Matrix ID chosen in mode 1. It is the query key for modes 2 and 3, and for Load and
        /// double-click outside mode 1.
        /// </summary>
        private int Vmatrix;
        /// <summary>
        /// Method and K below are chosen in mode 2 and are the extra keys for the mode 3 query.
        /// </summary>
        private int Method;
        /// <summary>
        /// Changed only by btnBack_Click and btnShowResults_Click, which both keep it between 1 and
        /// 3.
        /// </summary>
        private int Mode = 1; //Vmatrix View- 1, Results View- 2, Result Detail View - 3;
        private int K;
        public LoadNewMatrixToGUIDelegate LoadNewMatrixToGUI;
        /// <summary>
        /// Matrix whose results are in LoadedResults; 0 means none. While it is nonzero, results of
        /// other matrices are refused.
        /// </summary>
        private int LoadedVmatrix;
        /// <summary>
        /// Results gathered for merging, kept unique by IdResult.
        /// </summary>
        List<BiClusteringCommon.BiclusteringTask> LoadedResults = new List<BiClusteringCommon.BiclusteringTask>();

        /// <summary>
        /// Star widths are relative weights, so in mode 1 Name and Group each get three times the
        /// width of ID.
        /// </summary>
        public DataControl()
        {
            this.InitializeComponent();
            GUI[1] = new List<DataGridColumn>();
            GUI[1].Add(new DataGridTextColumn() { Header = "ID", Binding = new Binding("ID"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[1].Add(new DataGridTextColumn() { Header = "Name", Binding = new Binding("NAME"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(150, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[1].Add(new DataGridTextColumn() { Header = "Group", Binding = new Binding("GROUP"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(150, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[1].Add(new DataGridTextColumn() { Header = "Dimension 1", Binding = new Binding("DIM1"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[1].Add(new DataGridTextColumn() { Header = "Dimension 2", Binding = new Binding("DIM2"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[1].Add(new DataGridTextColumn() { Header = "Num. of res.", Binding = new Binding("RESNUM"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2] = new List<DataGridColumn>();
            GUI[2].Add(new DataGridTextColumn() { Header = "Method", Binding = new Binding("METHOD"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2].Add(new DataGridTextColumn() { Header = "K", Binding = new Binding("K"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2].Add(new DataGridTextColumn() { Header = "Num. of res.", Binding = new Binding("RESNUM"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2].Add(new DataGridTextColumn() { Header = "Average", Binding = new Binding("AVG"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2].Add(new DataGridTextColumn() { Header = "Minimum", Binding = new Binding("MIN"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[2].Add(new DataGridTextColumn() { Header = "Maximum", Binding = new Binding("MAX"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3] = new List<DataGridColumn>();
            GUI[3].Add(new DataGridTextColumn() { Header = "ID", Binding = new Binding("ID"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Method", Binding = new Binding("METHOD"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Minimum ACV", Binding = new Binding("MIN"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Average ACV", Binding = new Binding("AVG"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Maximum ACV", Binding = new Binding("MAX"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Minimum Simi.", Binding = new Binding("SMIN"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Average Simi.", Binding = new Binding("SAVG"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
            GUI[3].Add(new DataGridTextColumn() { Header = "Maximum Simi.", Binding = new Binding("SMAX"), FontWeight = FontWeights.Bold, IsReadOnly = true, Width = new DataGridLength(100, DataGridLengthUnitType.Star), FontSize = 16 }); 
        }
        /// <summary>
        /// Runs on the pool thread started by SetMode. It returns null when the connection test
        /// fails or the mode is outside 1 to 3.
        /// </summary>
        private List<DataListItem> LoadData(int mode)//mode 1 - vmatrix, 2 - results groupped, 3 - detailed results
        {
            if (!ComputingEngine.DB.TestConnection())
            {
                return null;
            }
            List<DataListItem> ret = null;
            switch (mode)
            {
                case 1:
                    ret = ComputingEngine.DB.GetVmatrixList();
                    break;
                case 2:
                    ret = ComputingEngine.DB.GetGrouppedResultsForVmatrix(Vmatrix);
                    break;
                case 3:
                    // Needs Vmatrix, Method and K, all set by btnShowResults_Click before mode 3
                    // is entered.
                    ret = ComputingEngine.DB.GetDetailedResultsForVmatrix(Vmatrix, Method, K); 
                    break;
                default: 
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Runs on the UI thread after LoadData. It takes the Load button column, which SetMode
        /// leaves in place and which is always the last, and rebuilds the columns and rows around
        /// it, so a second load of the same level replaces the first.
        /// </summary>
        private void UpdateUI(List<DataListItem> list, int mode)
        {
            if (!ComputingEngine.DB.TestConnection())
            {
                return;
            }
            // Saves the Load column so it can be re-added after the clear and stay rightmost.
            DataGridColumn buf = DataList.Columns[DataList.Columns.Count - 1];
            DataList.Columns.Clear();
            DataList.Items.Clear();
            switch (mode)
            {
                case 1:
                    // Returning to the matrix list drops the earlier selection so that no stale
                    // keys carry into a new drill-down.
                    Vmatrix = 0;
                    Method = 0;
                    K = 0;
                    foreach (var c in GUI[mode])
                    {
                        DataList.Columns.Add(c);
                    }
                    foreach (var di in list)
                    {
                        DataList.Items.Add(di);
                    }
                    break;
                case 2:
                    // Back at grouped results, Vmatrix stays as the key but the Method and K
                    // choice is cleared.
                    Method = 0;
                    K=0;
                    foreach (var c in GUI[mode])
                    {
                        DataList.Columns.Add(c);
                    }
                    foreach (var di in list)
                    {
                        DataList.Items.Add(di);
                    }
                    break;
                case 3:
                    foreach (var c in GUI[mode])
                    {
                        DataList.Columns.Add(c);
                    }
                    foreach (var di in list)
                    {
                        DataList.Items.Add(di);
                    }
                    break;
                default: 
                    break;
            }
            DataList.Columns.Add(buf);
        }
        /// <summary>
        /// Empties the rows and every column except the last on the UI thread, then loads off it.
        /// ThreadStart.BeginInvoke runs the lambda on a pool thread, and the callback's EndInvoke
        /// completes the asynchronous call.
        /// </summary>
        private void SetMode(int mode)
        {
            DataList.Items.Clear();
            while (DataList.Columns.Count > 1)
            {
                DataList.Columns.RemoveAt(0);
            }
            ThreadStart ts = () => {
                // WPF controls may only be touched on their own thread, so animation and grid
                // updates go through the Dispatcher.
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new EventHandler((object e, EventArgs m) => { ManageAnimation(AnimationAction.Show); }), null, null);
                List<DataListItem> list = LoadData(mode);
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new EventHandler((object e, EventArgs m) => { ManageAnimation(AnimationAction.Hide); }), null, null);
                // The list and mode are captured by the closure and handed to UpdateUI on the UI
                // thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler((object e, EventArgs m) => { UpdateUI(list, mode); }), null, null);
            };
            ts.BeginInvoke((IAsyncResult iar) => { ts.EndInvoke(iar); }, null);
        } 
        /// <summary>
        /// Opens the single selected row's matrix. In mode 1 it uses the row's own ID, name and
        /// group. In other modes it uses the current Vmatrix with name and group left empty.
        /// </summary>
        private void DataList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender != null)
            {
                DataGrid dt = sender as DataGrid;
                if (dt != null && dt.SelectedItems != null && dt.SelectedItems.Count == 1)
                {
                    DataGridRow dgr = dt.ItemContainerGenerator.ContainerFromItem(dt.SelectedItem) as DataGridRow;
                    DataListItem item = dgr.Item as DataListItem;
                    ThreadStart ts = () => 
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new EventHandler((object g, EventArgs m) => { ManageAnimation(AnimationAction.Show); }), null, null);
                        if (Mode == 1)
                        {
                            MainWindow.CE.LoadCurrentMatrix(item._ID);
                            MainWindow.CE.CurrentVmatrix.name = item.NAME;
                            MainWindow.CE.CurrentVmatrix.group = item.GROUP;
                        }
                        else
                        {
                            MainWindow.CE.LoadCurrentMatrix(Vmatrix);
                            MainWindow.CE.CurrentVmatrix.name = "";
                            MainWindow.CE.CurrentVmatrix.group = "";
                        }
                        // The bitmap becomes a brush on the pool thread. The brush is frozen
                        // because a frozen Freezable can be used by the UI thread that receives
                        // it.
                        Brush data = Utils.CreateBrushFromBitmap(MainWindow.CE.CurrentVmatrix.GenerateBMP(false));
                        data.Freeze();
                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new EventHandler((object g, EventArgs m) => { ManageAnimation(AnimationAction.Hide); }), null, null);
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler((object g, EventArgs m) => { LoadNewMatrixToGUI(data); }), null, null);
                    };
                    // A matrix that fails to load (none stored under the ID, for example) stops the
                    // animation and shows the error.
                    ts.BeginInvoke((IAsyncResult iar) =>
                    {
                        try
                        {
                            ts.EndInvoke(iar);
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new EventHandler((object g, EventArgs m) => { ManageAnimation(AnimationAction.Hide); MessageBox.Show(ex.Message); }), null, null);
                        }
                    }, null);
                }
            }
        }
        
        /// <summary>
        /// Refresh button: reloads the current level without changing Mode.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            SetMode(Mode);
        }

        /// <summary>
        /// Steps one level up; in mode 1 it does nothing.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (Mode > 1)
            {
                Mode--;
                SetMode(Mode);
            }
        }

        /// <summary>
        /// Moves one level deeper after recording, from the single selected row, the key the next
        /// level needs: Vmatrix in mode 1, or Method and K in mode 2. Without exactly one selected
        /// row it shows a message and stays. In mode 3 nothing changes.
        /// </summary>
        private void btnShowResults_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == 1)
            {
                if (DataList != null && DataList.SelectedItems != null && DataList.SelectedItems.Count == 1)
                {
                    DataGridRow dgr = DataList.ItemContainerGenerator.ContainerFromItem(DataList.SelectedItem) as DataGridRow;
                    DataListItem item = dgr.Item as DataListItem;
                    Vmatrix = item._ID;
                }
                else
                {
                    MessageBox.Show("No Matrix selected");
                    return;
                }
            }
            if (Mode == 2)
            {
                if (DataList != null && DataList.SelectedItems != null && DataList.SelectedItems.Count == 1)
                {
                    DataGridRow dgr = DataList.ItemContainerGenerator.ContainerFromItem(DataList.SelectedItem) as DataGridRow;
                    DataListItem item = dgr.Item as DataListItem;
                    // METHOD is cast to int for storage and passed so to the mode 3 query.
                    Method = (int)item.METHOD;
                    K = item.K;
                }
                else
                {
                    MessageBox.Show("No Results selected");
                    return;
                }
            }
            if (Mode < 3)
            {
                // Pre-increment, so SetMode gets the new level; from mode 1 it becomes 2 and loads
                // grouped results for the chosen Vmatrix.
                SetMode(++Mode);
            }
        }

        /// <summary>
        /// Handler for a row's Load button; it takes the row the button sits in. The
        /// results added depend on the level. Mode 1 adds every result of the row's matrix, and
        /// mode 2 those of Vmatrix with the row's method and K. Mode 3 adds the single result
        /// whose ID is in the row.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            DataListItem item = (sender as FrameworkElement).DataContext as DataListItem;
            int id = 0;
            if (Mode == 1)
            {
                id = item._ID;
            }
            else
            {
                id=Vmatrix;
            }
            // Only one matrix at a time: with matrix 5 loaded, a load for matrix 7 is refused
            // until Clear resets LoadedVmatrix to 0.
            if (LoadedVmatrix > 0 && LoadedVmatrix != id)
            {
                MessageBox.Show("The results of only one matrix can be loaded");
                return; 
            }
            LoadedVmatrix = id;
            List<BiClusteringCommon.BiclusteringTask> res = new List<BiClusteringCommon.BiclusteringTask>();
            try
            {
                if (Mode == 1)
                {
                    res = ComputingEngine.DB.GetResult(null, id, false, null, null);
                }
                if (Mode == 2)
                {
                    res = ComputingEngine.DB.GetResult(null, id, false, item.METHOD, item.K);
                }
                if (Mode == 3)
                {
                    // In mode 3 the row ID names one result, so the matrix argument is null.
                    res = ComputingEngine.DB.GetResult(item._ID, null, false, null, null);
                }
            }
            catch (Exception ex)
            {
                // A failed select reaches here.
                MessageBox.Show(ex.Message);
            }
            if (res != null && res.Count > 0)
            {
                foreach (var task in res)
                {
                    // Results already held are skipped by IdResult, so loading the same group
                    // twice leaves the count unchanged.
                    if (!LoadedResults.Exists(q => q.IdResult.Value == task.IdResult.Value))
                    {
                        LoadedResults.Add(task);
                    }
                }
            }
            RefreshLoadedlbl();
        }

        /// <summary>
        /// Shows the loaded matrix ID, or none when it is 0, and the number of gathered results.
        /// Each label change is passed to UpdateControlSafe as a lambda.
        /// </summary>
        private void RefreshLoadedlbl()
        {
            if (LoadedVmatrix == 0)
            {
                lblLodedVmatrix.UpdateControlSafe(() => { lblLodedVmatrix.Content = "none"; });
            }
            else
            {
                lblLodedVmatrix.UpdateControlSafe(() => { lblLodedVmatrix.Content = LoadedVmatrix.ToString(); });
            }
            lblLodedNumOfRes.UpdateControlSafe(() => { lblLodedNumOfRes.Content = LoadedResults.Count.ToString(); });
        }
        /// <summary>
        /// Empties the cache so that results of a different matrix can be loaded.
        /// </summary>
        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            LoadedVmatrix = 0;
            LoadedResults.Clear();
            RefreshLoadedlbl();
        }

        /// <summary>
        /// Shows MergeSettings modally on a new thread set to STA, which WPF windows require. The
        /// check of LoadedVmatrix and LoadedResults also runs on that thread.
        /// </summary>
        private void btnMerge_Click(object sender, RoutedEventArgs e)
        {
            Thread t = new Thread(new ThreadStart(() => {
                if (LoadedVmatrix > 0 && LoadedResults.Count > 0)
                {
                    Forms.MergeSettings mf = new Forms.MergeSettings(LoadedVmatrix, LoadedResults);
                    mf.ShowDialog();
                }
                else
                {
                    MessageBox.Show("No results loaded");
                }
            }));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }
}
