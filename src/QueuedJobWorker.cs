using System;
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// A queue of jobs processed in order on the worker's own background thread. A job leaves the
    /// queue when DoWork returns true, and stays queued for another try when it returns false.
    /// </summary>
    public abstract class QueuedJobWorker<T> where T : JobBase
    {
        #region Private Members
        private readonly List<T> jobs = new List<T>();

        private readonly object queueLock = new object();
        #endregion

        #region Construction
        protected QueuedJobWorker()
        {
            Thread thread = new Thread(ProcessJobs);
            thread.IsBackground = true;
            thread.Start();
        }
        #endregion

        #region Queue
        protected void EnqueueJob(T job)
        {
            lock (queueLock)
            {
                jobs.Add(job);
                Monitor.Pulse(queueLock);
            }
            OnJobEnqueued(job);
        }

        /// <summary>
        /// Removes this very job, if still queued.
        /// </summary>
        protected bool DequeueJob(T job)
        {
            bool removed;
            lock (queueLock)
            {
                int index = jobs.FindIndex((queued) => ReferenceEquals(queued, job));
                removed = index >= 0;
                if (removed)
                {
                    jobs.RemoveAt(index);
                }
            }
            if (removed)
            {
                OnJobDequeued(job);
            }
            return removed;
        }

        /// <summary>
        /// Removes the jobs for which the condition returns true, and returns once none of them is
        /// running. The condition runs outside the queue's lock, so it may wait for a running job
        /// to finish.
        /// </summary>
        protected void DequeueJobsByCondition(Func<T, bool> condition)
        {
            List<T> snapshot;
            lock (queueLock)
            {
                snapshot = new List<T>(jobs);
            }
            foreach (T job in snapshot)
            {
                if (condition(job))
                {
                    DequeueJob(job);
                    // The worker may have taken the job up after the condition looked at it; that
                    // attempt ends before this returns.
                    if (job.Running)
                    {
                        job.Finished.WaitOne();
                    }
                }
            }
        }

        protected void EnumerateJobs(Action<T> visitor)
        {
            lock (queueLock)
            {
                jobs.ForEach(visitor);
            }
        }

        protected abstract void OnJobEnqueued(T job);

        protected abstract void OnJobDequeued(T job);

        protected abstract bool DoWork(T job);
        #endregion

        #region ProcessJobs
        /// <summary>
        /// Worker thread: takes the first queued job, waiting while the queue is empty.
        /// </summary>
        private void ProcessJobs()
        {
            while (true)
            {
                T job;
                lock (queueLock)
                {
                    while (jobs.Count == 0)
                    {
                        Monitor.Wait(queueLock);
                    }
                    job = jobs[0];
                    job.BeginAttempt();
                }

                if (DoWork(job))
                {
                    DequeueJob(job);
                }
                job.EndAttempt();
            }
        }
        #endregion
    }
}
