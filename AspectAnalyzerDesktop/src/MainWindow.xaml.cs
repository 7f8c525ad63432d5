/*
 * Hosts the main window: a shared ComputingEngine, page controls swapped into row 1 of MainGrid by
 * the navigation buttons, status labels the engine updates, and a wait animation the Data page
 * toggles. The constructor wires the engine and page callbacks, records how many children MainGrid
 * has from XAML, and then shows Home. Each navigation handler removes the current page before
 * adding its own, so at most one page sits above that recorded count. Closing the window stops the
 * engine and both TCP listeners.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AspectAnalyzerCommon;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using AspectAnalyzerDesktop.Controls;
using Common;
using System.Windows.Interop;

namespace AspectAnalyzerDesktop
{
    /// <summary>
    /// Helper for turning GDI bitmaps into WPF brushes.
    /// </summary>
    class Utils
    {
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Goes through an HBITMAP, which GetHbitmap allocates and the caller owns. The finally
        /// block releases it even if creating the bitmap source throws.
        /// </summary>
        public static System.Windows.Media.Brush CreateBrushFromBitmap(System.Drawing.Bitmap bmp)
        {
            // The bitmap source copies the pixels, so the GDI bitmap handle is freed afterwards.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return new ImageBrush(Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()));
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
    }


    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every MainWindow instance shares one engine, and other classes can reach it
        /// as MainWindow.CE.
        /// </summary>
        public static ComputingEngine CE = new ComputingEngine(NodeType.Desktop);

        HomeControl Home;
        SettingsControl Settings;
        AboutControl About;
        CheckUpdateControl Check;
        SlaveControl SlaveManager;
        PaintControl Painter;
        DataControl Data;
        LogControl Log;

        /// <summary>
        /// Number of MainGrid children defined in XAML. Pages are always added at this index and
        /// removed from it.
        /// </summary>
        int NumberOfChildren;

        public MainWindow()
        {
            InitializeComponent();

            CE.UpdateLabel = SetStatusLabels;
            CE.InitializeQueues();

            Home = new HomeControl();
            Home.btnData = btnData_Click;

            Settings = new SettingsControl();
            About = new AboutControl();
            Check = new CheckUpdateControl();
            SlaveManager = new SlaveControl();
            Painter = new PaintControl();
            Data = new DataControl();
            // Lets the Data page push a loaded matrix to Home and drive the wait animation without
            // holding a reference to MainWindow.
            Data.LoadNewMatrixToGUI = Home.LoadNewMatrixToGUI;
            Data.ManageAnimation = ManageAnimation;
            Log = new LogControl();

            // Taken before any page is added, so it counts only the XAML children.
            NumberOfChildren = MainGrid.Children.Count;

            // All pages share row 1, so whichever page is added fills the same area.
            Grid.SetRow(Home, 1);
            Grid.SetRow(Settings, 1);
            Grid.SetRow(About, 1);
            Grid.SetRow(Check, 1);
            Grid.SetRow(Data, 1);
            Grid.SetRow(SlaveManager, 1);
            Grid.SetRow(Painter, 1);
            Grid.SetRow(Log, 1);

            // Passing null event args works because btnMain_Click never reads them.
            btnMain_Click(this, null);

            Logger.Log("Aspect Analyzer started on " + Environment.MachineName + " by " + Environment.UserName, LogTypes.Info);
        }

        private void btnMain_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Home";
            ClearMainWindow();
            MainGrid.Children.Add(Home);
        }

        private void btnSlaveManager_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Node Manager";
            ClearMainWindow();
            MainGrid.Children.Add(SlaveManager);
        }

        private void btnPainter_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Painter";
            ClearMainWindow();
            MainGrid.Children.Add(Painter);
        }

        private void btnData_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Data";
            ClearMainWindow();
            MainGrid.Children.Add(Data);
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Update";
            ClearMainWindow();
            MainGrid.Children.Add(Check);
        }

        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Settings";
            ClearMainWindow();
            MainGrid.Children.Add(Settings);
        }

        private void btnLog_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "Log viewer";
            ClearMainWindow();
            MainGrid.Children.Add(Log);
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            lblMain.Content = "About";
            ClearMainWindow();
            MainGrid.Children.Add(About);
        }

        private void ClearMainWindow()
        {

            // Only the child at NumberOfChildren is removed. That is enough because every handler
            // clears first and then adds exactly one page.
            if (MainGrid.Children.Count > NumberOfChildren)
            {
                    MainGrid.Children.RemoveAt(NumberOfChildren);
            }
        }

        private void SetStatusLabelsTarget(string Running, string InQueue)
        {
            lblRuning.Content = Running;
            lblInQueue.Content = InQueue;
        }

        /// <summary>
        /// Callable from any thread. A short-lived thread queues SetStatusLabelsTarget on the
        /// dispatcher at Background priority, so the caller never waits for the UI.
        /// </summary>
        public void SetStatusLabels(string Running, string InQueue)
        {
            Thread T = new Thread(() => {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<string, string>(SetStatusLabelsTarget), Running, InQueue);

            });
            T.Start();

            return;
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            CE.ClearQueue();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            // Serving starts only when the engine reports no calculation in progress. Pressing
            // Play again while it runs does nothing.
            if (!CE.getCalculationsInProgress())
            {
                ThreadStart ts = () =>
                {
                    CE.ServeQueue();
                };

                // BeginInvoke runs ServeQueue off the UI thread. EndInvoke in the completion
                // callback ends the asynchronous call.
                ts.BeginInvoke(iar =>
                {
                    ts.EndInvoke(iar);
                }, null);
            }
        }

        private void Main_Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on window close without cancelling it. It shuts down the engine and the
            // listeners held by the node manager and log pages.
            CE.StopApplication();
            SlaveManager.ExitApplication = true;
            TCPModule.Exitpp = true;
            SlaveManager.CloseListner();
            Log.CloseListner();
        }

        /// <summary>
        /// Show raises WaitAnim and lblPleaseWait to z-index 99 so they draw over the page, and
        /// starts the spin. Hide, or any other value, puts both back at 0 and stops it.
        /// </summary>
        public void ManageAnimation(AnimationAction action)
        {
            switch (action)
            {
                case AnimationAction.Show:
                    Panel.SetZIndex(WaitAnim, 99);
                    WaitAnim.Spin = true;
                    Panel.SetZIndex(lblPleaseWait, 99);
                    break;
                case AnimationAction.Hide:
                default:
                    Panel.SetZIndex(WaitAnim, 0);
                    WaitAnim.Spin = false;
                    Panel.SetZIndex(lblPleaseWait, 0);
                    break;
            }
        }
    }
}
