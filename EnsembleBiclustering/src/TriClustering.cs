/*
 * Finds triclusters in a rows × columns × layers binary cube, where layer K marks the cells of the
 * K-th input bicluster, and turns each into a new bicluster. Each step starts from all rows (F),
 * all columns (E) and all layers (B). It then greedily drops the single element whose removal
 * gives the smallest normalized loss, and stops once that loss no longer falls or reaches zero.
 * The layers still kept are zeroed in the cube before the next step. The threaded path scores the
 * same candidates on worker threads fed from a queue, and gathers the per-set minima into shared
 * fields under CubeLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ILNumerics;
using BiClusteringCommon;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

namespace EnsembleBiclustering
{
    /// <summary>
    /// Holds the cube between calls: it is built lazily on the first run, cleared layer by layer as
    /// triclusters are found, and released by Dispose.
    /// </summary>
    [Serializable]
    public class TriClustering : EnsembleTask, IDisposable
    {
        /// <summary>
        /// BinaryCube.
        /// </summary>
        private ILLogical Cube;

        /// <summary>
        /// Loss function for F.
        /// </summary>
        private double LossF;

        /// <summary>
        /// Loss function for E.
        /// </summary>
        private double LossE;

        /// <summary>
        /// Loss function for B.
        /// </summary>
        private double LossB;

        /// <summary>
        /// Holds item with min value for E.
        /// </summary>
        private int Estar;

        /// <summary>
        /// Holds item with min value for F.
        /// </summary>
        private int Fstar;

        /// <summary>
        /// Holds item with min value for B.
        /// </summary>
        private int Bstar;

        /// <summary>
        /// Pending candidate evaluations for the threaded path; DoTheTriClusteringParallel fills it
        /// once per round and ServeQueue drains it.
        /// </summary>
        private Queue<ComputeItem> queue = new Queue<ComputeItem>();

        /// <summary>
        /// Guards the LossF/LossE/LossB and Fstar/Estar/Bstar fields that worker threads update
        /// through AddResult.
        /// </summary>
        private object CubeLock = new object();

        public TriClustering(BiClusteringCommon.Matrix Vmatrix, int? IdResult) : base(Vmatrix, BiClusteringCommon.Methods.TRICLUSTERING, IdResult)
        {
        }

        /// <summary>
        /// The Cube field is not copied, so the copy builds its own cube lazily on its first run.
        /// </summary>
        public TriClustering(TriClustering Copy) : base(Copy) { }

        public void Dispose()
        {
            // Setting the field back to null lets a later run rebuild the cube rather than index a
            // disposed array.
            if (Cube != null)
            {
                Cube.Dispose();
                Cube = null;
            }
        }

        /// <summary>
        /// Runs the sequential or threaded search depending on Multithreading, copies each result
        /// into FoundedBiclusters, then runs PostProcessingTask; any exception is logged and null
        /// is returned instead of this.
        /// </summary>
        public override BiclusteringTask Compute()
        {
            try
            {
                List<Bicluster> finalResult = null;
                if (Multithreading)
                {
                    finalResult = DoTheTriClusteringParallel(this.GetBiclustersList());
                }
                else
                {
                    finalResult = DoTheTriClustering(this.GetBiclustersList());
                }

                finalResult.ForEach(item => FoundedBiclusters.Add(new Bicluster(item)));

                this.PostProcessingTask();

                return this;
            }
            catch (Exception ex)
            {
                Common.Logger.Log($"Error in Compute. Message: {ex.Message}, Stack Trace: {ex.StackTrace}", Common.LogTypes.Error, "Log.txt");
                return null;
            }
        }


        /// <summary>
        /// Performe triclustering algorithm. Output for writing a default output function<br />
        /// </summary>
        /// <param name="Biclusters">Projections on each layer.</param>
        /// <returns></returns>
        public List<Bicluster> DoTheTriClustering(List<Bicluster> Biclusters)
        {
            List<Bicluster> MiddleResult = new List<Bicluster>();
            try
            {
                // The cube is built only once per instance; because found layers are zeroed below,
                // a second call on the same instance starts from the already cleared cube.
                if (Cube == null)
                {
                    Cube = BuildBinaryCube(Biclusters, DataMatrix.dim1, DataMatrix.dim2, 0);
                }
                int step = 0;
                // A do-while, so at least one tricluster is produced even when
                // ExpectedBiClusterCount is zero or negative.
                do
                {
                    step++;

                    /* initilizaing F with regular value */
                    List<int> F = new List<int>();
                    // F, E and B are rebuilt in full at every step; only the cube carries changes
                    // from one step to the next.
                    for (int i = 0; i < DataMatrix.dim1; i++)
                    {
                        F.Add(i);
                    }

                    /* initilizaing E with regular value */
                    List<int> E = new List<int>();
                    for (int i = 0; i < DataMatrix.dim2; i++)
                    {
                        E.Add(i);
                    }

                    /* initilizaing B with regular value */
                    List<int> B = new List<int>();
                    // B holds layer positions 0..Count-1, which index both Biclusters and the
                    // cube's third dimension.
                    for (int i = 0; i < Biclusters.Count; i++)
                    {
                        B.Add(i);
                    }

                    /* first moron condition */
                    double Min = F.Count * E.Count * Biclusters.Count;

                    // Min, set just above to rows×columns×layers (e.g. 100×50×4 = 20000), is the
                    // best loss so far; a round shrinks the sets only when its best loss is
                    // strictly lower and above zero.
                    bool DoneK = false;
                    do
                    {
                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        int Fstar = F[0];
                        // Scores removing each row: the first row is scored with logging of its
                        // index strings, then every other row; the strict < keeps the earliest row
                        // on ties. With one row left LossF is double.MaxValue, so F is never
                        // emptied.
                        double LossF = F.Count > 1 ? loss(F.Where(w => w != Fstar).ToList(), E, B, true) : double.MaxValue;
                        if (F.Count > 1)
                        {
                            // Dividing by the volume left after removal, (|F|-1)·|E|·|B|, makes
                            // losses of differently sized sets comparable, e.g. 6 mismatches over
                            // 9×10×3 cells give 6/270 ≈ 0.022.
                            LossF = LossF / ((F.Count - 1) * E.Count * B.Count);
                            for (int i = 1; i < F.Count; i++)
                            {
                                // loss sorts its list arguments in place through ComputeInd; the
                                // filtered copy made by Where keeps F itself untouched.
                                double newValue = loss(F.Where(w => w != F[i]).ToList(), E, B, false) / ((F.Count - 1) * E.Count * B.Count);
                                if (newValue < LossF)
                                {
                                    Common.Logger.Log($"F. New star: {F[i]}. Value: {newValue}", Common.LogTypes.Info, "Log.txt");
                                    LossF = newValue;
                                    Fstar = F[i];
                                }
                            }
                        }

                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        int Estar = E[0];
                        // Same scan over columns; F and B are passed directly, and since they stay
                        // in ascending order the in-place sort leaves them as they are.
                        double LossE = E.Count > 1 ? loss(F, E.Where(w => w != Estar).ToList(), B, false) : double.MaxValue;
                        if (E.Count > 1)
                        {
                            LossE = LossE / (F.Count * (E.Count - 1) * B.Count);
                            for (int i = 1; i < E.Count; i++)
                            {
                                double newValue = loss(F, E.Where(w => w != E[i]).ToList(), B, false) / (F.Count * (E.Count - 1) * B.Count);
                                if (newValue < LossE)
                                {
                                    Common.Logger.Log($"E. New star: {E[i]}. Value: {newValue}", Common.LogTypes.Info, "Log.txt");
                                    LossE = newValue;
                                    Estar = E[i];
                                }
                            }
                        }

                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        int Bstar = B[0];
                        // Same scan over layers, again yielding double.MaxValue when only one
                        // layer remains.
                        double LossB = B.Count > 1 ? loss(F, E, B.Where(w => w != Bstar).ToList(), false) : double.MaxValue;
                        if (B.Count > 1)
                        {
                            LossB = LossB / (F.Count * E.Count * (B.Count - 1));
                            for (int i = 1; i < B.Count; i++)
                            {
                                double newValue = loss(F, E, B.Where(w => w != B[i]).ToList(), false) / (F.Count * E.Count * (B.Count - 1));
                                if (newValue < LossB)
                                {
                                    Common.Logger.Log($"B. New star: {B[i]}. Value: {newValue}", Common.LogTypes.Info, "Log.txt");
                                    LossB = newValue;
                                    Bstar = B[i];
                                }
                            }
                        }

                        // Takes the smallest of the three scores; if every set is down to one
                        // element, MinLoss is double.MaxValue, which cannot beat Min, so the round
                        // ends.
                        double MinLoss = LossE;
                        if (MinLoss > LossF)
                        {
                            MinLoss = LossF;
                        }
                        if (MinLoss > LossB)
                        {
                            MinLoss = LossB;
                        }

                        // A zero loss also ends the search, because MinLoss > 0 then fails.
                        if (MinLoss < Min && MinLoss > 0)
                        {
                            Min = MinLoss;
                            // Every set whose score equals Min loses its chosen element, so a tie
                            // between sets removes up to three elements in one round.
                            if (Min == LossF)
                            {
                                F.Remove(Fstar);
                            }
                            if (Min == LossE)
                            {
                                E.Remove(Estar);
                            }
                            if (Min == LossB)
                            {
                                B.Remove(Bstar);
                            }
                            Common.Logger.Log($"New Min value {MinLoss}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                            if (B.Count == 0)
                            {
                                DoneK = true;
                                Common.Logger.Log($"Done k = {step}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                                break;
                            }
                        }
                        else
                        {
                            DoneK = true;
                            Common.Logger.Log($"Done k = {step}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                            break;
                        }
                    } while (!DoneK);


                    /* save result for bicluster step */
                    MiddleResult.Add(new Bicluster(null, F.ToArray(), E.ToArray(), null, null));

                    /* delete item from cube */
                    foreach (int item in B)
                    {
                        // Each layer still in B is zeroed across all rows and columns so its ones
                        // cannot feed later steps; layers dropped from B keep their contents.
                        Cube[$"0:{DataMatrix.dim1 - 1};0:{DataMatrix.dim2 - 1};{item}"] = (ILRetLogical)false;
                    }

                } while (step < ExpectedBiClusterCount);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so Compute logs the same failure a second time and
                // then returns null.
                Common.Logger.Log($"Error Message: {ex.Message}, StackTrace: {ex.StackTrace}", Common.LogTypes.Error, "Log.txt");
                throw;
            }
            return MiddleResult;
        }

        /// <summary>
        /// Performe triclustering algorithm. Output for writing a default output function<br />
        /// </summary>
        /// <returns></returns>
        public List<Bicluster> DoTheTriClusteringParallel(List<Bicluster> Biclusters)
        {
            List<Bicluster> MiddleResult = new List<Bicluster>();
            try
            {
                // Uses the same lazily built cube as the sequential path.
                if (Cube == null)
                {
                    Cube = BuildBinaryCube(Biclusters, DataMatrix.dim1, DataMatrix.dim2, 0);
                }
                int step = 0;
                do
                {
                    step++;

                    /* initilizaing F with regular value */
                    List<int> F = new List<int>();
                    for (int i = 0; i < DataMatrix.dim1; i++)
                    {
                        F.Add(i);
                    }

                    /* initilizaing E with regular value */
                    List<int> E = new List<int>();
                    for (int i = 0; i < DataMatrix.dim2; i++)
                    {
                        E.Add(i);
                    }

                    /* initilizaing B with regular value */
                    List<int> B = new List<int>();
                    for (int i = 0; i < Biclusters.Count; i++)
                    {
                        B.Add(i);
                    }

                    /* first moron condition */
                    double Min = F.Count * E.Count * Biclusters.Count;

                    bool DoneK = false;
                    do
                    {
                        // The shared minima restart at double.MaxValue each round so that the
                        // first result reported for each set is always taken.
                        LossF = double.MaxValue;
                        LossE = double.MaxValue;
                        LossB = double.MaxValue;

                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        for (int i = 0; i < F.Count; i++)
                        {
                            // Each queued item gets its own copies of the lists, so the in-place
                            // sort in ComputeInd works on data owned by one thread.
                            int[] localB = B.ToArray().Clone() as int[];
                            int[] localE = E.ToArray().Clone() as int[];
                            int[] localF = F.Where(w => w != F[i]).ToArray().Clone() as int[];
                            queue.Enqueue(new ComputeItem()
                            {
                                B = localB.ToList(),
                                E = localE.ToList(),
                                F = localF.ToList(),
                                i = F[i],
                                type = MinType.F
                            });
                        }

                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        for (int i = 0; i < E.Count; i++)
                        {
                            int[] localB = B.ToArray().Clone() as int[];
                            int[] localF = F.ToArray().Clone() as int[];
                            int[] localE = E.Where(w => w != E[i]).ToArray().Clone() as int[];
                            queue.Enqueue(new ComputeItem()
                            {
                                B = localB.ToList(),
                                E = localE.ToList(),
                                F = localF.ToList(),
                                i = E[i],
                                type = MinType.E
                            });
                        }

                        /* if more than 1 out there, try remove 1 and see what's happened :) */
                        for (int i = 0; i < B.Count; i++)
                        {
                            int[] localF = F.ToArray().Clone() as int[];
                            int[] localE = E.ToArray().Clone() as int[];
                            int[] localB = B.Where(w => w != B[i]).ToArray().Clone() as int[];
                            queue.Enqueue(new ComputeItem()
                            {
                                B = localB.ToList(),
                                E = localE.ToList(),
                                F = localF.ToList(),
                                i = B[i],
                                type = MinType.B
                            });
                        }

                        // Returns only after every queued candidate has been scored; only then do
                        // the Loss and star fields hold this round's minima.
                        ServeQueue();

                        // From here the selection mirrors the sequential path, but reads the
                        // shared fields filled by AddResult.
                        double MinLoss = LossE;
                        if (MinLoss > LossF)
                        {
                            MinLoss = LossF;
                        }
                        if (MinLoss > LossB)
                        {
                            MinLoss = LossB;
                        }

                        if (MinLoss < Min && MinLoss > 0)
                        {
                            Min = MinLoss;
                            if (Min == LossF)
                            {
                                F.Remove(Fstar);
                            }
                            if (Min == LossE)
                            {
                                E.Remove(Estar);
                            }
                            if (Min == LossB)
                            {
                                B.Remove(Bstar);
                            }
                            Common.Logger.Log($"New Min value {MinLoss}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                            if (B.Count == 0)
                            {
                                DoneK = true;
                                Common.Logger.Log($"Done k = {step}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                                break;
                            }
                        }
                        else
                        {
                            DoneK = true;
                            Common.Logger.Log($"Done k = {step}, F: {F.Count}, E: {E.Count}, B: {B.Count}", Common.LogTypes.Info, "Log.txt");
                            break;
                        }
                    } while (!DoneK);


                    /* save result for bicluster step */

                    MiddleResult.Add(new Bicluster(null, F.ToArray(), E.ToArray(), null, null));

                    /* delete item from cube */
                    foreach (int item in B)
                    {
                        // As in the sequential path, the layers kept in the found tricluster are
                        // zeroed before the next step.
                        Cube[$"0:{DataMatrix.dim1 - 1};0:{DataMatrix.dim2 - 1};{item}"] = (ILRetLogical)false;
                    }

                } while (step < ExpectedBiClusterCount);
            }
            catch (Exception ex)
            {
                Common.Logger.Log($"Error Message: {ex.Message}, StackTrace: {ex.StackTrace}", Common.LogTypes.Error, "Log.txt");
                throw;
            }
            return MiddleResult;
        }

        /// <summary>
        /// Creates an all-false dim1×dim2×layers logical array and sets the cluster1×cluster2 block
        /// of each input bicluster to true in its own layer K. When percent &gt; 0 it also flips a
        /// share of cells as noise; the callers here pass 0. On an exception the partly filled
        /// array is returned after logging.
        /// </summary>
        private ILLogical BuildBinaryCube(List<Bicluster> Biclusters, int dim1, int dim2, double percent)
        {
            ILLogical Matrix = ILMath.logical(new byte[dim1 * dim2 * Biclusters.Count], new int[] { dim1, dim2, Biclusters.Count });
            double max_Value = dim1 * dim2 * Biclusters.Count;
            // Number of cells to flip, e.g. 10×20×3 = 600 cells with percent 0.05 gives round(30)
            // = 30.
            int MaxRandomCount = (int)(Math.Round(max_Value * percent));
            try
            {
                for (int K = 0; K < Biclusters.Count; K++)
                {
                    // ComputeInd turns each index list into a range string such as "0:2,5:6", so
                    // the whole block is set in one indexed assignment; it sorts the bicluster's
                    // cluster1 and cluster2 lists in place.
                    Matrix[$"{ComputeInd(Biclusters[K].cluster1)};{ComputeInd(Biclusters[K].cluster2)};{K}"] = (ILRetLogical)true;
                }

                if (percent > 0)
                {
                    Random rand = new Random(DateTime.UtcNow.Millisecond);
                    List<int> randomNumbers = new List<int>();
                    for (int k = 0; k < MaxRandomCount; k++)
                    {
                        // Positions are drawn with replacement, so a repeated draw is flipped only
                        // once by the Contains check below and fewer than MaxRandomCount cells may
                        // change.
                        randomNumbers.Add(rand.Next((int)max_Value));
                    }

                    // index walks layer, then row, then column, so p = K·dim1·dim2 + I·dim2 + J.
                    int index = 0;

                    for (int K = 0; K < Biclusters.Count; K++)
                    {
                        for (int I = 0; I < dim1; I++)
                        {
                            for (int J = 0; J < dim2; J++)
                            {
                                if (randomNumbers.Contains(index))
                                {
                                    if (Matrix[$"{I};{J};{K}"] == true)
                                    {
                                        Matrix[$"{I};{J};{K}"] = (ILRetLogical)false;
                                    }
                                    else
                                    {
                                        Matrix[$"{I};{J};{K}"] = (ILRetLogical)true;
                                    }
                                }
                                index++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logger.Log($"Error Message: {ex.Message}, StackTrace: {ex.StackTrace}", Common.LogTypes.Error, "Log.txt");
            }
            return Matrix;
        }

        internal enum MinType
        {
            E,
            F,
            B
        }

        /// <summary>
        /// Runs the queued candidates on at most Environment.ProcessorCount threads at a time: it
        /// fills empty slots first, then polls every millisecond and reuses slots whose thread has
        /// ended. The first loop ends once the queue is empty and a poll finds no live thread. A
        /// second loop then checks the slots once a second until none holds a live thread, so each
        /// call takes at least one second.
        /// </summary>
        public void ServeQueue()
        {
            int ProcessCount = Environment.ProcessorCount;
            Thread[] threads = null;
            int ArrayPos = 0;
            try
            {
                if (queue == null)
                {
                    queue = new Queue<ComputeItem>();
                }

                ArrayPos = 0;
                threads = new Thread[ProcessCount];
                // waiting starts true so that the polling branch runs at least once even on an
                // empty queue; each poll clears it and sets it again only if some thread is still
                // alive.
                bool waiting = true;
                while (queue.Count > 0 || waiting)
                {
                    // Slots are taken in order while ArrayPos < ProcessCount; after that, only
                    // slots whose thread has ended are refilled.
                    if (ArrayPos < ProcessCount && queue.Count > 0)
                    {
                        ComputeItem Item = queue.Dequeue();
                        this.StartSingleThread(ref threads[ArrayPos++], Item);
                    }
                    else
                    {
                        int stillrunning = 0;
                        waiting = false;
                        for (int i = 0; i < ProcessCount && i < ArrayPos; i++)
                        {
                            if (queue.Count > 0 && !threads[i].IsAlive)
                            {
                                ComputeItem Item = queue.Dequeue();
                                this.StartSingleThread(ref threads[i], Item);
                                stillrunning++;
                            }
                            else if (threads[i].IsAlive)
                            {
                                waiting = true;
                                stillrunning++;
                            }
                        }
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the wait loop below still runs.
                Common.Logger.Log($"Error in Serve Queue. Message: {ex.Message}, Stack Trace: {ex.StackTrace}", Common.LogTypes.Error, "Log.txt");
            }
            bool AllStopped = false;
            while (!AllStopped)
            {
                AllStopped = true;
                ArrayPos = 0;
                for (int i = 0; i < ProcessCount; i++)
                {
                    if (threads[i] != null && threads[i].IsAlive)
                    {
                        ArrayPos++;
                        AllStopped = false;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// One removal candidate: the three index sets, with element i already taken out of the set
        /// named by type.
        /// </summary>
        [Serializable]
        internal class ComputeItem
        {
            public List<int> E;
            public List<int> F;
            public List<int> B;
            public int i;
            public MinType type;
        }

        /// <summary>
        /// Pairs a candidate element and its set with a loss value.
        /// </summary>
        [Serializable]
        internal class ResultItem
        {
            public int i;
            public MinType type;
            public double loss;
        }

        /// <summary>
        /// Starts a thread that scores one candidate, divides its loss by the reduced volume
        /// |F|·|E|·|B| and reports the result to AddResult; the thread is stored through ref in the
        /// caller's slot so that ServeQueue can poll it.
        /// </summary>
        private void StartSingleThread(ref Thread item, ComputeItem task)
        {
            try
            {
                item = new Thread(() =>
                {
                    AddResult(task.i, task.type, loss(task.F, task.E, task.B, false) / (task.F.Count * task.E.Count * task.B.Count));
                });
                item.Priority = ThreadPriority.Normal;
                item.Start();
            }
            catch (Exception ex)
            {
                Common.Logger.Log($"Error in executing task. Message: {ex.Message}", Common.LogTypes.Error, "Log.txt");
            }
        }

        /// <summary>
        /// Keeps the lowest loss per set under CubeLock; on equal loss the smaller element index
        /// wins, so the choice within a round does not depend on which thread finishes first.
        /// </summary>
        private void AddResult(int i, MinType type, double loss)
        {
            lock (CubeLock)
            {
                if (type == MinType.F && (loss < LossF || loss == LossF && i < Fstar))
                {
                    LossF = loss;
                    Fstar = i;
                }
                if (type == MinType.E && (loss < LossE || loss == LossE && i < Estar))
                {
                    LossE = loss;
                    Estar = i;
                }
                if (type == MinType.B && (loss < LossB || loss == LossB && i < Bstar))
                {
                    LossB = loss;
                    Bstar = i;
                }
            }
        }

        /// <summary>
        /// Counts mismatches against an ideal block within layers B: zeros inside F×E plus ones in
        /// complementary rows × complementary columns, ignoring cells in F × outside-E and
        /// outside-F × E. E.g. in a 3×3 layer with F = E = {0,1}, one zero inside the 2×2 block and
        /// a one at (2,2) give 1 + 1 = 2.
        /// </summary>
        private double loss(List<int> F, List<int> E, List<int> B, bool Log)
        {
            long Sum = 0;
            List<int> OutsideE = new List<int>();
            List<int> OutsideF = new List<int>();
            // Complements are taken against the cube's own sizes: Size[0] for rows and Size[1] for
            // columns.
            for (int I = 0; I < Cube.Size[0]; I++)
            {
                if (!F.Contains(I))
                {
                    OutsideF.Add(I);
                }
            }
            for (int I = 0; I < Cube.Size[1]; I++)
            {
                if (!E.Contains(I))
                {
                    OutsideE.Add(I);
                }
            }

            string IEInd = ComputeInd(E);
            string IFInd = ComputeInd(F);
            string BInd = ComputeInd(B);
            string OEInd = ComputeInd(OutsideE);
            string OFInd = ComputeInd(OutsideF);

            if (Log)
                Common.Logger.Log(String.Format("Loss IEInd = {0}. IFInd = {1}, OEInd = {2}. OFInd = {3}", IEInd, IFInd, OEInd, OFInd), Common.LogTypes.Info, "Log.txt");

            // An empty list becomes ":", which in an index string would select a whole dimension,
            // so any term with an empty set is skipped; with both terms skipped the loss is 0.
            if (!IEInd.Equals(":") && !IFInd.Equals(":") && !BInd.Equals(":"))
            {
                ILLogical ArrOnes1 = (ILLogical)Cube[$"{IFInd};{IEInd};{BInd}"];
                // Zeros in the block equal cell count minus NumberNonZero, e.g. a 2×3×2 block
                // holding 10 ones has 12 - 10 = 2 zeros.
                Sum += ArrOnes1.Size[0] * ArrOnes1.Size[1] * ArrOnes1.Size[2] - ArrOnes1.NumberNonZero;
            }
            if (!OEInd.Equals(":") && !OFInd.Equals(":") && !BInd.Equals(":"))
            {
                ILLogical ArrOnes2 = (ILLogical)Cube[$"{OFInd};{OEInd};{BInd}"];
                Sum += ArrOnes2.NumberNonZero;
            }
            return Sum;
        }

        /// <summary>
        /// Turns a set of indices into an ILNumerics range string, e.g. [9, 0, 1, 2, 5, 6] becomes
        /// "0:2,5:6,9:9", a single index 4 gives "4:4" and an empty list gives ":". It sorts the
        /// caller's list in place, and the PrevVAlue check skips duplicates.
        /// </summary>
        private string ComputeInd(List<int> Ind)
        {
            string Result = "";
            if (Ind.Count > 0)
            {
                Ind.Sort();
                Result += Ind[0];
                int PrevVAlue = Ind[0];

                foreach (int Item in Ind)
                {
                    if (PrevVAlue != Item)
                    {
                        if (PrevVAlue + 1 == Item)
                        {
                            PrevVAlue = Item;
                        }
                        else
                        {
                            // A gap closes the current run and opens the next one, e.g. going from
                            // 2 to 5 appends ":2,5".
                            Result += $":{PrevVAlue},{Item}";
                            PrevVAlue = Item;
                        }
                    }
                }
                Result += $":{PrevVAlue}";
            }
            else
            {
                Result = ":";
            }

            return Result;
        }
    }
}
