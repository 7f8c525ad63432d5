/*
 * Loads a matrix into MainWindow.CE, previews it, saves it to or deletes it from the database,
 * tunes a method and queues analysis tasks. File loading and the tuning dialog run off the UI
 * thread, and their results return through Dispatcher.BeginInvoke, as do progress reports wired to
 * UpdateProgress in the constructor. Per-method parameter lists live in CachedParameters, seeded
 * with the current K the first time a method is tuned or queued. ToggleFileAndDB shows Save for a
 * matrix not yet in the database and Delete for one that is.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Common;
using Microsoft.Win32;
using BiClusteringCommon;
using AspectAnalyzerCommon;
using AspectAnalyzerDesktop.Forms;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for HomeControl.xaml
    /// </summary>
    public partial class HomeControl : UserControl
    {
        /// <summary>
        /// Aspect count shown in lblK, starting at 8 to match the label's XAML content; the up and
        /// down buttons keep the two in step and never let it fall below 1.
        /// </summary>
        int K = 8;
        /// <summary>
        /// Parameter lists keyed by method; an entry is created once holding only K and replaced
        /// whole when the tune dialog is accepted.
        /// </summary>
        Dictionary<Methods, List<Tuple<MethodsParameters, Object>>> CachedParameters = new Dictionary<Methods, List<Tuple<MethodsParameters, Object>>>();
        public delegate void btnDataDelegate(object sender, RoutedEventArgs e);
        /// <summary>
        /// Invoked by From DB; the owner must assign it before that button is clicked, since
        /// invoking a null delegate throws NullReferenceException.
        /// </summary>
        public btnDataDelegate btnData;

        public HomeControl()
        {
            this.InitializeComponent();

            // MainWindow.CE must exist before this control is built; the engine's progress reports
            // then reach UpdateProgress.
            MainWindow.CE.UpdateProgress = new ComputingEngine.UpdateProgressDelegate(UpdateProgress);
        }

        #region Event Handlers

        private void btnFromFile_Click(object sender, RoutedEventArgs e)
        {
            // Create OpenFileDialog 
            OpenFileDialog dlg = new OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Text documents (.txt)|*.vmatrix";

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                try
                {
                    // Loading and bitmap generation run on a thread pool thread through the
                    // delegate's BeginInvoke, and the brush is handed to the UI thread through the
                    // dispatcher; the catch below covers only starting this work, and the one in
                    // the callback a file that fails to load.
                    ThreadStart ts = new ThreadStart(() =>
                    {
                        BiClusteringCommon.Matrix loaded = new BiClusteringCommon.Matrix(filename, "", "", FileExtensions.TXT);
                        Brush data = Utils.CreateBrushFromBitmap(loaded.GenerateBMP(false));
                        // Frozen, so that the UI thread may use the brush made on this thread.
                        data.Freeze();

                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (EventHandler)((eobj, eargs) =>
                        {
                            // The loaded matrix replaces the current one on the UI thread, where
                            // Save and Delete read it; a matrix read from a file has no database
                            // ID, so Save is shown and Delete hidden.
                            MainWindow.CE.CurrentVmatrix = loaded;
                            ToggleFileAndDB(true);
                            this.LoadNewMatrixToGUI(data);
                        }), null, null);

                    });
                    ts.BeginInvoke((iar) =>
                    {
                        try
                        {
                            ts.EndInvoke(iar);
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() => { MessageBox.Show("Error in opening file. Message:\n" + ex.Message); }));
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error in opening file. Message:\n" + ex.Message);
                }
            }
        }

        private void btnFromDB_Click(object sender, RoutedEventArgs e)
        {
            btnData(this, null);
        }

        private void btnTune_Click(object sender, RoutedEventArgs e)
        {
            Methods method = (Methods)cmbxMethod.SelectedIndex;
            string methodStr = cmbxMethod.Text;

            if (!CachedParameters.ContainsKey(method))
            {
                CachedParameters[method] = new List<Tuple<MethodsParameters, object>>();
                CachedParameters[method].Add(new Tuple<MethodsParameters, object>(MethodsParameters.NumberOfBiClusters, K));
            }

            List<Tuple<MethodsParameters, object>> Params = CachedParameters[method];

            // The dialog gets its own STA thread, which WPF windows require, so ShowDialog blocks
            // that thread rather than the UI; FormActive keeps a second dialog from opening.
            Thread tuneThread = new Thread(new ThreadStart(() =>
            {
                if (MainWindow.CE.CurrentVmatrix != null)
                {
                    if (!TuneMethodForm.FormActive)
                    {
                        TuneMethodForm Tune = new TuneMethodForm(method, methodStr, Params);

                        if (Tune.ShowDialog() == true)
                        {
                            // The accepted list is written back on the UI thread, where every
                            // other access to CachedParameters happens.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => { CachedParameters[method] = Tune.Params; }));
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Choose matrix first!");
                }
            }));
            tuneThread.SetApartmentState(ApartmentState.STA);
            tuneThread.Start();
        }

        private void btnAddTask_Click(object sender, RoutedEventArgs e)
        {
            int aspects = Convert.ToInt32(lblK.Content);
            if (MainWindow.CE.CurrentVmatrix != null)
            {
                Methods method = (Methods)cmbxMethod.SelectedIndex;

                if (!CachedParameters.ContainsKey(method))
                {
                    CachedParameters[method] = new List<Tuple<MethodsParameters, object>>();
                    CachedParameters[method].Add(new Tuple<MethodsParameters, object>(MethodsParameters.NumberOfBiClusters, aspects));
                }

                // The matrix must already be in the database; one loaded from a file and not yet
                // saved has no ID and is not queued.
                if (MainWindow.CE.CurrentVmatrix.ID.HasValue)
                {
                    MainWindow.CE.AddTaskToQueue(method, aspects, (int)MainWindow.CE.CurrentVmatrix.ID, CachedParameters[method]);
                }
                else
                {
                    MessageBox.Show("Save matrix in DB first");
                }
            }
        }

        #endregion

        /// <summary>
        /// The label goes through UpdateControlSafe and the preview brush is applied at ContextIdle
        /// priority.
        /// </summary>
        public void LoadNewMatrixToGUI(Brush data)
        {
            lblVmatrix.UpdateControlSafe(() =>
            {
                lblVmatrix.Content = String.Format("Name: {0} | Group: {1} | ID: {2}", MainWindow.CE.CurrentVmatrix.name.Trim(), MainWindow.CE.CurrentVmatrix.group.Trim(), MainWindow.CE.CurrentVmatrix.ID);
            });

            Action a = new Action(() =>
            {
                MatrixPreview.Background = data;
            });
            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, a);
        }

        /// <summary>
        /// True means the matrix came from a file, so only Save applies; false means it is in the
        /// database, so only Delete applies. Hidden keeps the buttons' space in the row.
        /// </summary>
        private void ToggleFileAndDB(bool File)
        {
            if (!File)
            {
                btnSaveInDB.Visibility = Visibility.Hidden;
                lblSaveInDB.Visibility = Visibility.Hidden;
                btnDeleteFromnDB.Visibility = Visibility.Visible;
                lblDeleteFromDB.Visibility = Visibility.Visible;
            }
            else
            {
                btnSaveInDB.Visibility = Visibility.Visible;
                lblSaveInDB.Visibility = Visibility.Visible;
                btnDeleteFromnDB.Visibility = Visibility.Hidden;
                lblDeleteFromDB.Visibility = Visibility.Hidden;
            }
        }

        private void btnSaveInDB_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.CE.CurrentVmatrix == null)
            {
                MessageBox.Show("There is no matrix loaded");
            }
            else if (MainWindow.CE.CurrentVmatrix.ID.HasValue)
            {
                // An ID means the matrix is already stored, so the view switches to Delete without
                // saving again.
                MessageBox.Show("Matrix is already in DB");
                ToggleFileAndDB(false);
            }
            else
            {
                try
                {
                    int? ID = ComputingEngine.DB.SaveMatrix(MainWindow.CE.CurrentVmatrix);
                    // A null result is treated as failure and leaves the buttons unchanged.
                    if (ID.HasValue)
                    {
                        MessageBox.Show("Matrix saved sucessfully. New ID: " + ID);
                        MainWindow.CE.LoadCurrentMatrix(ID.Value);

                        // The label refresh is queued at ContextIdle and rechecks CurrentVmatrix,
                        // since it may have been replaced by the time it runs.
                        Action a = new Action(() =>
                        {
                            if (MainWindow.CE.CurrentVmatrix != null)
                            {
                                lblVmatrix.Content = String.Format("Name: {0} | Group: {1} | ID: {2}", MainWindow.CE.CurrentVmatrix.name.Trim(), MainWindow.CE.CurrentVmatrix.group.Trim(), MainWindow.CE.CurrentVmatrix.ID);
                            }
                        });
                        this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, a);

                        ToggleFileAndDB(false);
                    }
                    else
                    {
                        MessageBox.Show("Error saving matrix");
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void btnDeleteFromnDB_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.CE != null && MainWindow.CE.CurrentVmatrix != null && MainWindow.CE.CurrentVmatrix.ID != null)
            {
                // Only a non-null result switches back to Save; a null result shows no message.
                if (ComputingEngine.DB.DeleteVmatrix((int)MainWindow.CE.CurrentVmatrix.ID).HasValue)
                {
                    // The matrix data stays loaded without the deleted ID, so it can be saved again.
                    MainWindow.CE.CurrentVmatrix = new BiClusteringCommon.Matrix(null, MainWindow.CE.CurrentVmatrix.name, MainWindow.CE.CurrentVmatrix.group, MainWindow.CE.CurrentVmatrix.Vmatrix);
                    ToggleFileAndDB(true);

                    MessageBox.Show("Matrix succesffuly removed");
                }
            }
            else
            {
                MessageBox.Show("There is no matrix loaded");
                btnDeleteFromnDB.Visibility = Visibility.Hidden;
                lblDeleteFromDB.Visibility = Visibility.Hidden;
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            K++;
            lblK.Content = K;
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // Floor of 1: at K = 1 the click does nothing.
            if (K > 1)
            {
                K--;
                lblK.Content = K;
            }
        }

        /// <summary>
        /// The update is posted to the dispatcher, so callers on other threads can use it; values
        /// outside 0 to 100, such as -1 or 150, leave the bar and label unchanged.
        /// </summary>
        public void UpdateProgress(int PercentageValue)
        {
            Action code = delegate
            {
                if (PercentageValue >= 0 && PercentageValue <= 100)
                {
                    progress.Value = PercentageValue;
                    lblProgress.Content = PercentageValue.ToString() + "%";
                }
            };


            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, code);
        }
    }
}
