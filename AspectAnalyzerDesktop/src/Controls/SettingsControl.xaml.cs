/*
 * Edits database, logging and node settings and keeps them in Layout\Settings.lay, a sixteen-line
 * text file whose line order SaveLayout and LoadLayout must share. On construction the fields come
 * from that file if it exists, otherwise from app settings. They are then copied into Globals, the
 * database is reset through ComputingEngine.SetNewDB and the file is rewritten. Each button copies
 * its own subset of fields into Globals. Both radio buttons share one handler that switches
 * between a fixed local database file and remote settings.
 */
using Common;
using AspectAnalyzerCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AspectAnalyzerDesktop.Controls
{
    using Utils = Common.Utils;

    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Every int.Parse below throws FormatException on text that is not a whole number, so a
        /// malformed layout file or app setting makes construction fail before SetNewDB and
        /// SaveLayout run.
        /// </summary>
        public SettingsControl() 
        {
            this.InitializeComponent();

            if (Directory.Exists("Layout") && File.Exists(@"Layout\Settings.lay"))
            {
                // Setting the radio buttons in LoadLayout raises their Checked handler, which in
                // local mode fixes the database name and source to the local file.
                LoadLayout();
            }
            else
            {
                txtDBName.Text = Utils.GetAppSettingAsString("DBName");
                txtSource.Text = Utils.GetAppSettingAsString("DBSource");
                txtUser.Text = Utils.GetAppSettingAsString("User");
                if (Utils.GetAppSettingAsString("Password").Length > 0)
                {
                    txtPassword.Password = Utils.GetAppSettingAsString("Password");
                }
                txtTimeout.Text = Utils.GetAppSettingAsString("Timeout");
                txtLogFile.Text = Utils.GetAppSettingAsString("Logfile");
                txtMasterIP.Text = Utils.GetAppSettingAsString("MasterIP");
                txtNumOfCache.Text = Utils.GetAppSettingAsString("NumOfCache");

                if(rbtSDF.IsChecked.HasValue && rbtSDF.IsChecked.Value)
                {
                    txtDBName.IsEnabled = false;
                    txtDBName.Text = "AspectAnalyzer.sdf";
                    txtSource.IsEnabled = false;
                    txtSource.Text = "AspectAnalyzer.sdf";
                    txtUser.IsEnabled = false;
                    Globals.DbMode = SQLMode.SDF;
                }
                else
                {
                    txtDBName.IsEnabled = true;
                    txtSource.IsEnabled = true;
                    txtDBName.Text = Utils.GetAppSettingAsString("DBName");
                    txtSource.Text = Utils.GetAppSettingAsString("DBSource");
                    txtUser.IsEnabled = true;
                    Globals.DbMode = SQLMode.MSSQL;
                }
                txtNodeName.Text = System.Environment.MachineName;
                txtMasterPort.Text = Globals.SlaveManagerPort.ToString();
                txtSlavePort.Text = Globals.TaskPort.ToString();
                txtThreadNumber.Text = Environment.ProcessorCount.ToString();
                txtLogPort.Text = Globals.LogPort.ToString();
            }

            Globals.source = txtSource.Text;
            Globals.user = txtUser.Text;
            Globals.password = txtPassword.Password;
            Globals.timeout = Int32.Parse(txtTimeout.Text);
            Globals.DBName = txtDBName.Text;
            Globals.logfilename = txtLogFile.Text;
            Globals.MasterIP = txtMasterIP.Text;
            Globals.NumberOfCachedResults = int.Parse(txtNumOfCache.Text);

            Globals.NodeName = txtNodeName.Text;
            Globals.ThreadNumber = int.Parse(txtThreadNumber.Text);
            Globals.SlaveManagerPort = int.Parse(txtMasterPort.Text);
            Globals.TaskPort = int.Parse(txtSlavePort.Text);
            Globals.LogPort = int.Parse(txtLogPort.Text);

            btnCustom.Visibility = Visibility.Hidden; // some tests
            btnCustom.IsEnabled = false; // some tests
            btnCustom.Visibility = Visibility.Visible; // some tests
            btnCustom.IsEnabled = true; // some tests

            // SetNewDB runs after Globals holds the new values, and SaveLayout runs last, so the
            // next start finds the layout file and takes the LoadLayout path.
            ComputingEngine.SetNewDB();
            SaveLayout();
        }

        private void SaveLayout()
        {
            // If directory does not exist, create it
            if (!Directory.Exists("Layout"))
            {
                Directory.CreateDirectory("Layout");
            }

            // The index order here is the file format: LoadLayout reads each index into the same
            // field, so adding or moving an entry needs the same change there.
            List<string> LayToSave = new List<string>();

            LayToSave.Add(txtDBName.Text);
            LayToSave.Add(txtSource.Text);
            LayToSave.Add(txtUser.Text);
            LayToSave.Add(txtPassword.Password);
            LayToSave.Add(txtTimeout.Text);
            LayToSave.Add(txtLogFile.Text);
            LayToSave.Add(txtMasterIP.Text);
            LayToSave.Add(txtNumOfCache.Text);

            // Name and source are written a second time at indices 8 and 9; LoadLayout assigns
            // these after indices 0 and 1, so the later copies are the ones that stick.
            LayToSave.Add(txtDBName.Text);
            LayToSave.Add(txtSource.Text);

            LayToSave.Add(rbtSDF.IsChecked.Value.ToString());
            LayToSave.Add(txtNodeName.Text);
            LayToSave.Add(txtMasterPort.Text);
            LayToSave.Add(txtSlavePort.Text);
            LayToSave.Add(txtLogPort.Text);
            LayToSave.Add(txtThreadNumber.Text);

            File.WriteAllLines(@"Layout\Settings.lay", LayToSave.ToArray());
        }

        private void LoadLayout()
        {
            // A file with fewer than sixteen lines makes the indexing below throw
            // IndexOutOfRangeException.
            string[] Lay = File.ReadAllLines(@"Layout\Settings.lay");

            txtDBName.Text = Lay[0];
            txtSource.Text = Lay[1];
            txtUser.Text = Lay[2];
            txtPassword.Password = Lay[3];
            txtTimeout.Text = Lay[4];
            txtLogFile.Text = Lay[5];
            txtMasterIP.Text = Lay[6];
            txtNumOfCache.Text = Lay[7];
            txtDBName.Text = Lay[8];
            txtSource.Text = Lay[9];

            // Order matters: when the stored flag is False, checking rbtRDB raises rbtSDF_Checked
            // in remote mode, which keeps the name and source read from indices 8 and 9, since the
            // boxes are still enabled; when True, checking rbtSDF raises it in local mode and fixes
            // both to AspectAnalyzer.sdf. Unchecking raises no Checked event.
            rbtRDB.IsChecked = !Convert.ToBoolean(Lay[10]);
            rbtSDF.IsChecked = Convert.ToBoolean(Lay[10]);
            txtNodeName.Text = Lay[11];
            txtMasterPort.Text = Lay[12];
            txtSlavePort.Text = Lay[13];
            txtLogPort.Text = Lay[14];
            txtThreadNumber.Text = Lay[15];
        }

        private void btnSetAndTest_Click(object sender, RoutedEventArgs e)
        {
            Globals.source = txtSource.Text;
            Globals.user = txtUser.Text;
            Globals.password = txtPassword.Password;
            Globals.timeout = Int32.Parse(txtTimeout.Text);
            Globals.DBName = txtDBName.Text;

            // SetNewDB runs only after a successful test, but SaveLayout below runs either way, so
            // values that failed the test are still written to the file.
            if (ComputingEngine.DB.TestConnection())
            {
                MessageBox.Show("Connection sucessfull");
                ComputingEngine.SetNewDB();
            }
            else
            {
                MessageBox.Show("Connection faild");
            }

            SaveLayout();
        }

        /// <summary>
        /// Copies the database fields on the screen into Globals before SetNewDB, as Set and test
        /// and the constructor do, so the rebuilt database connects with them.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (txtLogFile.IsEnabled)
            {
                Globals.logfilename = txtLogFile.Text;
            }
            if (txtMasterIP.IsEnabled)
            {
                Globals.MasterIP = txtMasterIP.Text;
            }
            Globals.NumberOfCachedResults = int.Parse(txtNumOfCache.Text);
            // Built from txtSource before rbtSDF_Checked can change it: with source
            // AspectAnalyzer.sdf the result is Data
            // Source=|DataDirectory|\Data\AspectAnalyzer.sdf; Max Database Size=4091.
            Globals.SDFConnectionString = String.Format("Data Source=|DataDirectory|\\Data\\{0}; Max Database Size=4091", txtSource.Text);

            // Reapplies the selected mode and sets Globals.DbMode before SetNewDB; in remote mode
            // the name and source boxes keep their edits.
            rbtSDF_Checked(sender, e);
            Globals.source = txtSource.Text;
            Globals.user = txtUser.Text;
            Globals.password = txtPassword.Password;
            Globals.timeout = Int32.Parse(txtTimeout.Text);
            Globals.DBName = txtDBName.Text;
            ComputingEngine.SetNewDB();

            Globals.NodeName = txtNodeName.Text;
            Globals.ThreadNumber = int.Parse(txtThreadNumber.Text);
            Globals.SlaveManagerPort = int.Parse(txtMasterPort.Text);
            Globals.TaskPort = int.Parse(txtSlavePort.Text);
            Globals.LogPort = int.Parse(txtLogPort.Text);
            SaveLayout();
        }

        /// <summary>
        /// Restores three fields and pushes them to Globals but does not call SaveLayout, so the
        /// layout file keeps the previous values until a later save.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            txtLogFile.Text = Utils.GetAppSettingAsString("Logfile");
            txtMasterIP.Text = Utils.GetAppSettingAsString("MasterIP");
            txtNumOfCache.Text = Utils.GetAppSettingAsString("NumOfCache");

            Globals.logfilename = txtLogFile.Text;
            Globals.MasterIP = txtMasterIP.Text;
            Globals.NumberOfCachedResults = int.Parse(txtNumOfCache.Text);
        }

        private void btnCustom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The three calls cover consecutive ranges 1 to 72, 73 to 144 and 145 to 216 on
                // the UI thread; an exception in one skips the rest and is logged and shown.
                AspectAnalyzerCommon.Experimental.Custom.CompareBigTwo(1, 72);
                AspectAnalyzerCommon.Experimental.Custom.CompareBigTwo(73, 144);
                AspectAnalyzerCommon.Experimental.Custom.CompareBigTwo(145, 216);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, LogTypes.Error);
                MessageBox.Show(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles Checked for both radio buttons, so it reads rbtSDF to decide: local mode fixes
        /// name and source to AspectAnalyzer.sdf and disables them with the user box, and remote
        /// mode enables them; only a switch from local mode (boxes disabled) reloads name and
        /// source from app settings, so loaded or edited values stay.
        /// </summary>
        private void rbtSDF_Checked(object sender, RoutedEventArgs e)
        {
            if (rbtSDF.IsChecked.HasValue && rbtSDF.IsChecked.Value)
            {
                txtDBName.IsEnabled = false;
                txtDBName.Text = "AspectAnalyzer.sdf";
                txtSource.IsEnabled = false;
                txtSource.Text = "AspectAnalyzer.sdf";
                txtUser.IsEnabled = false;
                Globals.DbMode = SQLMode.SDF;
            }
            else
            {
                if (!txtDBName.IsEnabled)
                {
                    txtDBName.Text = Utils.GetAppSettingAsString("DBName");
                    txtSource.Text = Utils.GetAppSettingAsString("DBSource");
                }
                txtDBName.IsEnabled = true;
                txtSource.IsEnabled = true;
                txtUser.IsEnabled = true;
                Globals.DbMode = SQLMode.MSSQL;
            }
        }
    }
}
