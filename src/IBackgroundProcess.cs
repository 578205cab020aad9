using System;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Carries the progress of a background process in percent.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(float progress)
        {
            Progress = progress;
        }

        public float Progress { get; private set; }
    }

    /// <summary>
    /// Work that runs on its own thread and can be waited for and cancelled.
    /// </summary>
    public interface IBackgroundProcess
    {
        /// <summary>
        /// Raised on the process thread with the progress in percent.
        /// </summary>
        event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Failure or cancellation of the last run, null when it succeeded.
        /// </summary>
        Exception Exception { get; }

        void Start();
        void Wait();
        void Cancel();
    }
}
