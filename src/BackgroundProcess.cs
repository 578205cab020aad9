using System;
using System.Threading;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Runs RunInternal on a background thread.
    /// </summary>
    public abstract class BackgroundProcess : IBackgroundProcess, IDisposable
    {
        #region Private Members
        private Thread thread;

        private volatile bool cancelled;
        #endregion

        #region Public Properties
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public Exception Exception { get; protected set; }
        #endregion

        #region Protected Members
        /// <summary>
        /// Set by Cancel; RunInternal checks it and stops.
        /// </summary>
        protected bool Cancelled
        {
            get { return cancelled; }
        }

        protected abstract void RunInternal();

        protected void OnProgressChanged(float percent)
        {
            EventHandler<ProgressEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressEventArgs(percent));
            }
        }
        #endregion

        #region Control
        /// <summary>
        /// Starts RunInternal on a new background thread.
        /// </summary>
        public void Start()
        {
            thread = new Thread(RunInternal);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Blocks until the started run has ended.
        /// </summary>
        public void Wait()
        {
            if (thread != null)
            {
                thread.Join();
            }
        }

        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Cancels a run in progress and waits for its end.
        /// </summary>
        public void Dispose()
        {
            Cancel();
            Wait();
        }
        #endregion
    }
}
