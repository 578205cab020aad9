/*
 * Drives the process-wide TileSetHistogramWorker singleton through its queue and events, and
 * checks how TileSetHistogramCalculator adds, renames, removes and drops its jobs there. Because
 * the worker and its events are shared, each test instance subscribes its own handlers in the
 * constructor and acts only on jobs that carry its own channel GUIDs. A blocking job on a second
 * channel, queued under a different project, parks the worker thread so that later tiles can be
 * inspected while they are still queued. Dispose undoes all of this: it frees the blocked thread,
 * empties both channels and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

using Rendario.Applications.Common.ImageAnalysis;
using Xunit;

namespace Rendario.ImageAnalysis.Tests
{
    /// <summary>
    /// Tests of the shared tile queue and of TileSetHistogramCalculator's queue side. Each test has
    /// a project and channel of its own, and leaves none of its jobs in the queue.
    /// </summary>
    public class TileSetHistogramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the GUID suffix gives every test a
        /// project name that no other test lists jobs under.
        /// </summary>
        private readonly string project = "project-" + Guid.NewGuid();
        private readonly Guid channel = Guid.NewGuid();
        private readonly Guid blockChannel = Guid.NewGuid();
        private readonly ManualResetEvent blockStarted = new ManualResetEvent(false);
        private readonly ManualResetEvent release = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so a single WaitOne consumes each signal.
        /// </summary>
        private readonly AutoResetEvent dequeued = new AutoResetEvent(false);

        /// <summary>
        /// Runs on the worker thread for each job of this test's channel.
        /// </summary>
        private Action<TileSetHistogramWorker.TileProcessEventArgs> onProcess = (e) => { };

        public TileSetHistogramTests()
        {
            // TileProcess is expected to be raised on the worker thread, and events from other
            // tests' channels also reach these handlers, where the GUID checks ignore them.
            Worker.TileProcess += Worker_TileProcess;
            Worker.TileDequeued += Worker_TileDequeued;
        }

        private static TileSetHistogramWorker Worker
        {
            get { return TileSetHistogramWorker.Instance; }
        }

        private void Worker_TileProcess(object sender, TileSetHistogramWorker.TileProcessEventArgs e)
        {
            if (e.ChannelGuid == blockChannel)
            {
                blockStarted.Set();
                // There is no timeout, so the worker thread stays here until a test or Dispose
                // sets release, and the jobs queued behind it are not taken.
                release.WaitOne();
            }
            else if (e.ChannelGuid == channel)
            {
                onProcess(e);
            }
        }

        private void Worker_TileDequeued(object sender, TileSetHistogramWorker.TileProcessEventArgs e)
        {
            if (e.ChannelGuid == channel)
            {
                dequeued.Set();
            }
        }

        /// <summary>
        /// Holds the worker on a job of another project until release is set, so that the tiles
        /// queued after it stay in the queue.
        /// </summary>
        private void BlockWorker()
        {
            // It is queued under another project so QueuedJobs never counts it, and on
            // blockChannel so the handler above blocks on it.
            Worker.EnqueueTile("block-" + project, blockChannel, 0, 0, "block.png");
            Assert.True(blockStarted.WaitOne(5000));
        }

        private TileSetHistogramCalculator NewCalculator()
        {
            TileSetHistogramCalculator calculator = new TileSetHistogramCalculator(project, channel);
            calculator.Initialize(new Histogram(256, 0, 255));
            return calculator;
        }

        private List<TileSetHistogramJob> QueuedJobs()
        {
            return Worker.GetJobsForProject(project).ToList();
        }

        public void Dispose()
        {
            // Release comes first so the worker thread leaves the blocking job before the channels
            // are emptied, rather than staying parked on the shared worker.
            release.Set();
            Worker.DequeueTiles(blockChannel);
            Worker.DequeueTiles(channel);
            Worker.TileProcess -= Worker_TileProcess;
            Worker.TileDequeued -= Worker_TileDequeued;
        }

        [Fact]
        public void EnqueuedTileIsProcessedOnTheWorkerThreadThenLeavesTheQueue()
        {
            int processThread = 0;
            onProcess = (e) => processThread = Thread.CurrentThread.ManagedThreadId;

            Worker.EnqueueTile(project, channel, 1, 2, "tile.png");

            // The wait succeeds only after TileDequeued fires, and the test expects that to happen
            // after TileProcess has run, so processThread must already be non-zero.
            Assert.True(dequeued.WaitOne(5000));
            Assert.NotEqual(0, processThread);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, processThread);
            Assert.Empty(QueuedJobs());
        }

        [Fact]
        public void QueuedTileIsFoundByPathIgnoringCaseAndListedUnderItsProjectOnly()
        {
            BlockWorker();
            Worker.EnqueueTile(project, channel, 0, 0, "Tile.PNG");
            Worker.EnqueueTile("other-" + project, channel, 1, 0, "other.png");

            // The other project's tile uses the same channel but is not listed here, and the
            // stored path keeps its original casing.
            Assert.Equal("Tile.PNG", Assert.Single(QueuedJobs()).ImagePath);
            // A lower-case path still matches, so the lookup ignores case; the second attempt
            // returns false once the job is gone.
            Assert.True(Worker.DequeueTile(project, channel, 0, 0, "tile.png"));
            Assert.Empty(QueuedJobs());
            Assert.False(Worker.DequeueTile(project, channel, 0, 0, "tile.png"));
        }

        [Fact]
        public void FailingJobGoesToTheBackAfterFourFailuresInARow()
        {
            ManualResetEvent nextQueued = new ManualResetEvent(false);
            ManualResetEvent nextProcessed = new ManualResetEvent(false);
            int failures = 0;
            int failuresBeforeNext = -1;
            onProcess = (e) =>
            {
                if (e.ImagePath == "next.png")
                {
                    failuresBeforeNext = failures;
                    nextProcessed.Set();
                }
                else if (!nextProcessed.WaitOne(0))
                {
                    // The first attempt blocks until next.png is queued, so the retry order is
                    // measured with both jobs present; after that the event stays set. Once
                    // next.png has run, failing.png no longer throws.
                    nextQueued.WaitOne();
                    failures++;
                    throw new InvalidOperationException("tile failed");
                }
            };

            Worker.EnqueueTile(project, channel, 0, 0, "failing.png");
            Worker.EnqueueTile(project, channel, 1, 0, "next.png");
            nextQueued.Set();

            Assert.True(nextProcessed.WaitOne(5000));
            // Four throws in a row on failing.png before next.png runs means the failing job was
            // retried in place four times and then moved behind next.png.
            Assert.Equal(4, failuresBeforeNext);
        }

        [Fact]
        public void CalculatorResetDropsTheChannelsQueuedTiles()
        {
            BlockWorker();
            using (TileSetHistogramCalculator calculator = NewCalculator())
            {
                List<HistogramChangeReason> reasons = new List<HistogramChangeReason>();
                calculator.HistogramChanged += (sender, e) => reasons.Add(e.Reason);
                // With the worker blocked, the tile stays queued and cannot produce a histogram
                // change by being processed.
                calculator.TileImageAdded(0, 0, "a.png", Rectangle.Empty);
                Assert.Single(QueuedJobs());

                calculator.Reset();

                Assert.Empty(QueuedJobs());
                // Exactly one event is raised, with reason Reset.
                Assert.Equal(HistogramChangeReason.Reset, Assert.Single(reasons));
            }
        }

        [Fact]
        public void CalculatorRequeuesARenamedQueuedTileAndDropsARemovedOne()
        {
            BlockWorker();
            using (TileSetHistogramCalculator calculator = NewCalculator())
            {
                int changes = 0;
                calculator.HistogramChanged += (sender, e) => changes++;
                calculator.TileImageAdded(0, 0, "old.png", Rectangle.Empty);

                calculator.TileImageRenamed(0, 0, "old.png", "new.png");
                // Renaming a tile that is still queued replaces its job instead of adding a second
                // one.
                Assert.Equal("new.png", Assert.Single(QueuedJobs()).ImagePath);

                calculator.TileImageRemoved(0, 0, "new.png", Rectangle.Empty);
                Assert.Empty(QueuedJobs());
                // Neither the rename nor the removal raised HistogramChanged, and the histogram
                // holds no values because no tile was ever processed.
                Assert.Equal(0, changes);
                Assert.Equal(0, calculator.Histogram.NumValues);
            }
        }

        [Fact]
        public void CalculatorDisposeDropsTheChannelsTilesAndUnsubscribes()
        {
            BlockWorker();
            TileSetHistogramCalculator calculator = NewCalculator();
            calculator.TileImageAdded(0, 0, "missing.png", Rectangle.Empty);

            calculator.Dispose();
            Assert.Empty(QueuedJobs());

            // Still subscribed, the calculator would fail the missing file, and the control tile
            // would find it queued behind it after four tries.
            bool missingStillQueued = true;
            ManualResetEvent controlProcessed = new ManualResetEvent(false);
            onProcess = (e) =>
            {
                if (e.ImagePath == "control.png")
                {
                    missingStillQueued = QueuedJobs().Any((job) => job.ImagePath == "missing.png");
                    controlProcessed.Set();
                }
            };
            // These jobs are queued directly on the worker, and onProcess never throws for them,
            // so missing.png can only fail if a calculator handler is still attached.
            Worker.EnqueueTile(project, channel, 0, 0, "missing.png");
            Worker.EnqueueTile(project, channel, 1, 0, "control.png");
            // This lets the blocking job finish, so the worker goes on to missing.png and then to
            // control.png.
            release.Set();

            Assert.True(controlProcessed.WaitOne(5000));
            Assert.False(missingStillQueued);
        }
    }
}
