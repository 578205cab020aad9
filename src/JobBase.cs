using System.Runtime.Serialization;
using System.Threading;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// A job of a QueuedJobWorker: Running while the worker processes it, Finished set when a
    /// processing attempt ends.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class JobBase
    {
        private readonly ManualResetEvent finished = new ManualResetEvent(false);

        public bool Running { get; private set; }

        public WaitHandle Finished
        {
            get { return finished; }
        }

        internal void BeginAttempt()
        {
            finished.Reset();
            Running = true;
        }

        internal void EndAttempt()
        {
            Running = false;
            finished.Set();
        }
    }
}
