/*
 * Shows the running version, then fetches the server's version text on a background worker and
 * shows it beside it. The update button starts a separate updater process and shuts this
 * application down. The worker never touches the labels itself: it hands the fetched text to
 * ReportProgress, and SetVersion runs through ProgressChanged on the thread that called
 * RunWorkerAsync, which here is the UI thread running the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;
using AspectAnalyzerCommon.Tools;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for CheckUpdateControl.xaml
    /// </summary>
    public partial class CheckUpdateControl : System.Windows.Controls.UserControl
    {
        public CheckUpdateControl()
        {
            InitializeComponent();
            lblCurrent.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.ProgressChanged += new ProgressChangedEventHandler(SetVersion);
            bw.DoWork += new DoWorkEventHandler(CheckVersion);
            bw.RunWorkerAsync();
        }

        void CheckVersion(object sender, DoWorkEventArgs e)
        {
            // Retries every 30 seconds while the response body equals the "No Server Response"
            // marker. The first other body is reported once, and then the worker ends.
            while (true)
            {
                HTTPGet req = new HTTPGet();
                req.Request("http://aspectanalyzer.example/download/versions/leatest/version.txt");
                if ("No Server Response".CompareTo(req.ResponseBody) != 0)
                {

                    (sender as BackgroundWorker).ReportProgress(0, req.ResponseBody);
                    break;
                }
                else
                {
                    Common.Logger.Log("IP Server response faild", Common.LogTypes.Error);
                    System.Threading.Thread.Sleep(new TimeSpan(0, 0, 30));
                }
            }
        }

        /// <summary>
        /// UserState carries the response body passed to ReportProgress. The progress percentage of
        /// 0 is ignored.
        /// </summary>
        void SetVersion(object sender, ProgressChangedEventArgs e)
        {
            lblServer.Content = (string)e.UserState;
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("You are using leatest version");
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "AspectAnalyzerUpdater.exe";
            p.EnableRaisingEvents = true;
            p.Start();
            // Shutdown follows Start at once, so the updater keeps running while this process
            // exits.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
