/*
 * Loads a data matrix on a background thread, previews it as an image and lets the user queue a
 * merge job over earlier biclustering results. The constructor starts the load, and the dispatcher
 * callbacks it posts show and hide a wait spinner and then set the preview brush. Until the load
 * finishes, MData stays null and the Merge button only shows a message. btnMerge_Click builds a
 * task object for the chosen algorithm and hands it to MainWindow.CE wrapped in a ComputeItem.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BiClusteringCommon;
using AspectAnalyzerCommon;
using HungarianAlgorithm;
using Pierskalla;
using MAPCommon;
using EnsembleBiclustering;

namespace AspectAnalyzerDesktop.Forms
{
    /// <summary>
    /// Interaction logic for MergeForm.xaml
    /// </summary>
    public partial class MergeSettings : Window
    {
        /// <summary>
        /// Changed by the plus and minus buttons. It starts at 8, matching the label text in the
        /// XAML, and never goes below 1.
        /// </summary>
        private int K = 8;
        private int Vmatrix;
        /// <summary>
        /// Written from the background thread started in the constructor; null until that load
        /// completes.
        /// </summary>
        private BiClusteringCommon.Matrix MData;

        private List<BiclusteringTask> Results = new List<BiclusteringTask>();

        public MergeSettings(int Vmatrix, List<BiclusteringTask> Results)
        {
            this.Vmatrix = Vmatrix;
            // Builds the form's own list of new BiclusteringTask objects constructed from each
            // item instead of keeping the caller's list.
            Results.ForEach(item => this.Results.Add(new BiclusteringTask(item)));

            // The body runs off the UI thread, so every touch of a control is posted through the
            // Dispatcher.
            System.Threading.ThreadStart ts = new System.Threading.ThreadStart(delegate
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new System.EventHandler(delegate
                {
                    this.ManageAnimation(AnimationAction.Show);
                }), null);

                    this.MData = ComputingEngine.DB.GetMatrix(Vmatrix);

                // Freezing the brush lets the UI thread use it even though this worker thread
                // created it.
                var data = Utils.CreateBrushFromBitmap(MData.GenerateBMP(false));
                data.Freeze();

                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new System.EventHandler(delegate
                {
                    this.ManageAnimation(AnimationAction.Hide);
                }), null);

                
                                System.Action action = new System.Action(delegate
                                {
                                    this.MatrixPreview.Background = data;
                                });
                                // ContextIdle is a lower priority than DataBind, so the spinner
                                // stop is handled before the preview appears.
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, action);

            });


            // Delegate BeginInvoke runs the body on a thread-pool thread. EndInvoke in the
            // callback completes the call and rethrows any exception the body threw, which stops
            // the spinner and is shown on the UI thread.
            ts.BeginInvoke(new AsyncCallback(
               delegate(IAsyncResult iar)
               {
                   try
                   {
                       ts.EndInvoke(iar);
                   }
                   catch (Exception ex)
                   {
                       // DataBind, as the Show posted before it, so the spinner stops after it
                       // started.
                       this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new System.Action(delegate
                       {
                           this.ManageAnimation(AnimationAction.Hide);
                           MessageBox.Show(ex.Message);
                       }));
                   }
               }), null);

            // The posted callbacks run only when the UI thread processes its queue after this
            // constructor returns, so the controls they use exist by then.
            this.InitializeComponent();
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            K++;
            lblK.Content = K;
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (K > 1)
            {
                K--;
                lblK.Content = K;
            }
        }


        public void ManageAnimation(AnimationAction action)
        {
            switch (action)
            {
                case AnimationAction.Show:
                    // A z-index of 99 lifts the spinner and label above the preview canvas that
                    // shares grid row 0.
                    Panel.SetZIndex(this.WaitAnim, 99);
                    this.WaitAnim.Spin = true;

                    Panel.SetZIndex(this.lblPleaseWait, 99);

                    this.WaitAnim.Visibility = Visibility.Visible;
                    this.lblPleaseWait.Visibility = Visibility.Visible;
                    break;

                case AnimationAction.Hide:
                // Any value other than Show is treated as Hide.
                default:
                    Panel.SetZIndex(this.WaitAnim, 0);
                    this.WaitAnim.Spin = false;

                    Panel.SetZIndex(this.lblPleaseWait, 0);

                    this.WaitAnim.Visibility = Visibility.Hidden;
                    this.lblPleaseWait.Visibility = Visibility.Hidden;

                    break;
            }


        }

        private void btnMerge_Click(object sender, RoutedEventArgs e)
        {
            // MData is null until the background load ends, so clicking before then only shows a
            // message.
            if (MData != null)
            {
                object TaskItem = null;
                var TItemType = ComputeItemsTypes.Merging_Hungarian;

                switch (cmbxMethod.SelectedIndex)
                {
                    case 0://Hungarian

                        TItemType = ComputeItemsTypes.Merging_Hungarian;
                        TaskItem = this.PrepareTaskForHungarian();
                        break;

                    case 1://Pierskalla

                        TItemType = ComputeItemsTypes.Merging_Pierskalla;
                        TaskItem = this.PrepareTaskForPierskalla();
                        break;

                    case 2://TriClustering
                        TItemType = ComputeItemsTypes.Merging_TriCluster;
                        TaskItem = this.PrepareTaskForTriClustering();
                        break;

                }

                // Nothing is queued when the chosen preparer returns null or the combo box index
                // matches none of the cases.
                if (TaskItem != null)
                {
                    var item = new ComputeItem(TaskItem, TItemType);
                    item.Parameters.AddRange(Results);
                    MainWindow.CE.AddItemToCompute(item);
                }
            }
            else
            {
                MessageBox.Show("Matrix Data not ready yet!");
            }
        }
        
        private object PrepareTaskForTriClustering()
        {
            var bics = new List<Bicluster>();
            foreach (var r in Results)
            {
                bics.AddRange(r.GetBiclusters());
            }

            var task = new TriClustering(MData, null);
            task.SetEnsemble(Results);
            task.ParseParameters(new List<Tuple<MethodsParameters, object>>() { new Tuple<MethodsParameters, object>(MethodsParameters.NumberOfBiClusters, K) });
            return task;
        }

        private object PrepareTaskForPierskalla()
        {
                                  

            return new PierskallaMAP(GenerateCostMatrix());
        }

        private object PrepareTaskForHungarian()
        {
            // The Hungarian and Pierskalla tasks are both built from GenerateCostMatrix; this one
            // also passes Function.Max.
            return new Munkres(GenerateCostMatrix(), Function.Max);
        }

        /// <summary>
        /// Jaccard cost matrices between the biclusters of each result and those of the next one.
        /// </summary>
        private List<double[,]> GenerateCostMatrix()
        {
            var costMatrices = new List<double[,]>();
            for (int i = 0; i + 1 < Results.Count; i++)
            {
                costMatrices.Add(BiClusteringUtils.GetCostMatrixForBiclusters(Results[i].GetBiclusters(), Results[i + 1].GetBiclusters(), BiclusterCompareMode.Both, SimilarityMethods.JaccardIndex));
            }
            return costMatrices;
        }


    }
}
