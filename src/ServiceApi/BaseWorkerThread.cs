using System;
using System.Diagnostics;
using System.Threading;
using Elravo.Utils.Logger;

namespace Elravo.ServiceApi
{
    /// <summary>
    /// A worker that the <see cref="WorkerManager"/> runs on a thread of its own:
    /// Setup on the caller's thread, then OnStart and DoWork on the worker thread, OnTerminate at stop.
    /// </summary>
    public abstract class BaseWorkerThread
    {
        private const int cSleepSliceMilliseconds = 50;

        private string mName;
        private volatile bool mTerminateRequested;

        public Logger Logger { get; private set; }

        public string Name
        {
            get { return mName ?? GetType().Name; }
            set { mName = value; }
        }

        public bool TerminateRequested
        {
            get { return mTerminateRequested; }
            internal set { mTerminateRequested = value; }
        }

        public virtual void Setup(Logger aLogger)
        {
            Logger = aLogger;
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public virtual void DoWork()
        {
        }

        /// <summary>
        /// Sleeps for the given time in small slices; returns early when termination is requested.
        /// </summary>
        public void FitFullySleep(int aMilliseconds)
        {
            var lWatch = Stopwatch.StartNew();
            while (!TerminateRequested)
            {
                long lLeft = aMilliseconds - lWatch.ElapsedMilliseconds;
                if (lLeft <= 0)
                {
                    break;
                }

                Thread.Sleep((int)Math.Min(lLeft, cSleepSliceMilliseconds));
            }
        }
    }
}
