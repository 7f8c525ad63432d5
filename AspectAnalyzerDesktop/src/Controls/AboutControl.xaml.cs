/*
 * Shows the running assembly's build date and version in two labels, filled once when the control
 * is constructed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Reflection;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for AboutControl.xaml
    /// </summary>
    public partial class AboutControl : UserControl
    {
        public AboutControl()
        {
            InitializeComponent();
            // The build date is the last-write time of the assembly file on disk, so rewriting the
            // file changes the shown date.
            DateTime buildDate = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
            lblBuildNumber.Content = "Build date: " + buildDate;


            var version = Assembly.GetExecutingAssembly().GetName().Version;
            lblVersion.Content = "Version " + version;
        }
    }
}
