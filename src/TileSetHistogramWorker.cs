/*
 * Queues one histogram job per tile image and hands each dequeued job to subscribers of
 * TileProcess, which do the actual work. TileEnqueued and TileDequeued report queue changes.
 * Callers add tiles with EnqueueTile and withdraw them by image path or by channel. Each
 * withdrawal first waits for a matching job that is already running. Public queue operations share
 * one lock, so while a withdrawal waits, other enqueue and dequeue calls on this worker block.
 * Consecutive failures are counted across jobs, and after four in a row the failing job is moved
 * to the back of the queue.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Rendario.Logging;
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public class TileSetHistogramWorker : QueuedJobWorker<TileSetHistogramJob>
    {
        /// <summary>
        /// Guards lazy creation of the shared instance so concurrent first callers get the same
        /// object.
        /// </summary>
        private static object instanceSyncObject = new object();
        private static TileSetHistogramWorker instance = null;

        /// <summary>
        /// Creates the worker on first access and returns that same object on every later call.
        /// </summary>
        public static TileSetHistogramWorker Instance
        {
            get
            {
                lock (instanceSyncObject)
                {
                    if (instance == null)
                        instance = new TileSetHistogramWorker();
                    return instance;
                }
            }
        }

        /// <summary>
        /// Identifies one tile by channel, grid cell and image path; it is copied from the job for
        /// each event raised.
        /// </summary>
        public class TileProcessEventArgs : EventArgs
        {
            public TileProcessEventArgs(Guid channelGuid, int column, int row, string imagePath)
            {
                ChannelGuid = channelGuid;
                Column = column;
                Row = row;
                ImagePath = imagePath;
            }

            public Guid ChannelGuid
            {
                get;
                set;
            }

            public int Column
            {
                get;
                set;
            }

            public int Row
            {
                get;
                set;
            }

            public string ImagePath
            {
                get;
                set;
            }
        }

        public event EventHandler<TileProcessEventArgs> TileEnqueued;
        public event EventHandler<TileProcessEventArgs> TileDequeued;
        public event EventHandler<TileProcessEventArgs> TileProcess;
        /// <summary>
        /// Serializes this worker's enqueue, dequeue and enumeration calls against one another.
        /// </summary>
        private object syncObject = new object();

        public TileSetHistogramWorker()
        {
        }

        public void EnqueueTile(string projectLocation, Guid channelGuid, int column, int row, string imagePath)
        {
            lock (syncObject)
            {
                EnqueueJob(new TileSetHistogramJob(projectLocation, channelGuid, column, row, imagePath));
            }
        }

        /// <summary>
        /// Removes every queued job whose image path matches, whatever its project or channel. It
        /// returns true if any job matched, even one that had to be waited on.
        /// </summary>
        public bool DequeueTile(string projectLocation, Guid channelGuid, int column, int row, string imagePath)
        {
            lock (syncObject)
            {
                bool foundSomething = false;

                DequeueJobsByCondition((job) =>
                {
                    // The comparison ignores case, so "A.tif" and "a.tif" select the same jobs.
                    if (String.Compare(job.ImagePath, imagePath, true) == 0)
                    {
                        foundSomething = true;
                        // A matching job that is already running is awaited until its Finished
                        // handle is signaled before it is reported for removal; this call holds
                        // the lock meanwhile.
                        if (job.Running)
                        {
                            // wait until processed
                            while(!job.Finished.WaitOne())
                            {
                                if (!job.Running)
                                    return true;
                            }
                        }
                        return true;
                    }
                    return false;
                });

                return foundSomething;
            }
        }

        /// <summary>
        /// Removes all jobs of one channel, waiting for any of them that is currently running.
        /// </summary>
        public void DequeueTiles(Guid channelGuid)
        {
            lock (syncObject)
            {
                DequeueJobsByCondition((job) =>
                {
                    if (job.ChannelGuid == channelGuid)
                    {
                        if (job.Running)
                        {
                            // wait until processed
                            while (!job.Finished.WaitOne(1000))
                            {
                                if (!job.Running)
                                    return true;
                            }
                        }
                        return true;
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Collects the jobs of one project while the base class enumerates the queue.
        /// </summary>
        private class ProjectJobsCollector
        {
            private string projectLocation;

            public List<TileSetHistogramJob> JobsList { get; private set; }

            public ProjectJobsCollector(string projectLocation)
            {
                JobsList = new List<TileSetHistogramJob>();
                this.projectLocation = projectLocation;
            }

            public void VisitJob(TileSetHistogramJob job)
            {
                 // Uses ordinary string equality, so unlike DequeueTile the path must match
                 // exactly, including case.
                 if (job.ProjectLocation == projectLocation)
                     JobsList.Add(job);
            }
        }
        
        /// <summary>
        /// Returns a new list filled under the lock, so later queue changes do not alter it, though
        /// it holds the same job objects.
        /// </summary>
        public IEnumerable<TileSetHistogramJob> GetJobsForProject(string projectLocation)
        {
            lock(syncObject)
            {
                ProjectJobsCollector collector = new ProjectJobsCollector(projectLocation);
                base.EnumerateJobs(collector.VisitJob);
                return collector.JobsList;
            }
        }

        #region implementation

        /// <summary>
        /// Raised only when subscribers exist; each raise passes a fresh copy of the tile's
        /// identifying fields.
        /// </summary>
        protected override void OnJobEnqueued(TileSetHistogramJob job)
        {
            if (TileEnqueued != null)
                TileEnqueued(this, new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }

        protected override void OnJobDequeued(TileSetHistogramJob job)
        {
            if (TileDequeued != null)
                TileDequeued(this, new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }

        private void OnJobProcessed(TileSetHistogramJob job)
        {
            if (TileProcess != null)
                TileProcess(this, new TileProcessEventArgs(job.ChannelGuid, job.Column, job.Row, job.ImagePath));
        }
        
        /// <summary>
        /// Counts consecutive failures across all jobs, not per job; any success resets it to zero.
        /// </summary>
        private int errorCounter;

        /// <summary>
        /// Returns true when every TileProcess handler completes and false when one throws. An
        /// exception is logged here rather than passed on to the caller.
        /// </summary>
        protected override bool DoWork(TileSetHistogramJob job)
        {
            bool retVal = false;
            try
            {
                // Histogram work is done entirely inside the event handlers, so any exception here
                // comes from a subscriber.
                OnJobProcessed(job);

                errorCounter = 0;
                retVal = true;
            }
            catch (Exception e)
            {
                Log.WriteException("Error in tile histogram calculation", "InternalError", "TileSetHistogramWorker", e);

                // requeue failed job
                errorCounter++;
                // Example: three failures leave the counter at 3; the fourth in a row reaches 4,
                // requeues the current job and resets the counter.
                if (errorCounter >= 4)
                {
                    Log.Write("Histogram calculation failed 4 times, putting job to the end of the queue", LogSeverity.Warning, "Developer2", "TileSetHistogramWorker");
                    // Dequeue before re-enqueue moves the job to the back instead of leaving a
                    // second copy at its old place.
                    DequeueJob(job);
                    EnqueueJob(job);
                    errorCounter = 0;
                }
            }
            return retVal;
        }

        #endregion
    }

    /// <summary>
    /// IsReference preserves object identity when jobs are serialized, so a job that is referenced
    /// twice stays one object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class TileSetHistogramJob : JobBase
    {
        public TileSetHistogramJob(string projectLocation, System.Guid channelGuid, int column, int row, string imagePath)
        {
            ProjectLocation = projectLocation;
            ChannelGuid = channelGuid;
            Column = column;
            Row = row;
            ImagePath = imagePath;
        }

        [DataMember]
        public string ProjectLocation
        {
            get;
            set;
        }

        [DataMember]
        public System.Guid ChannelGuid
        {
            get;
            set;
        }

        [DataMember]
        public int Column
        {
            get;
            set;
        }

        [DataMember]
        public int Row
        {
            get;
            set;
        }

        [DataMember]
        public string ImagePath
        {
            get;
            set;
        }

        /// <summary>
        /// Two jobs are equal when they share channel, row and column; project location and image
        /// path are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            TileSetHistogramJob otherJob = obj as TileSetHistogramJob;
            if (otherJob == null)
                return false;
            return (otherJob.ChannelGuid == ChannelGuid && otherJob.Row == Row && otherJob.Column == Column);
        }

        /// <summary>
        /// Combines the same three fields Equals compares, so equal jobs always produce equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode()
        {
            return ChannelGuid.GetHashCode() ^ Row.GetHashCode() ^ Column.GetHashCode();
        }
    }
}
