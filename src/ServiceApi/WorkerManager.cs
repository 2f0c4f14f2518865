/*
 * Holds a list of worker entries, each pairing a worker with its thread and its stop state, and
 * drives them through their lifecycle. StartAll runs Setup on the caller's thread and then starts
 * a background thread that runs OnStart and then DoWork. StopAll raises every worker's terminate
 * flag, waits for each thread, then calls OnTerminate. The StartFailed and Stopped events report
 * what happens, and Stopped fires at most once per entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Elravo.Utils.Logger;

namespace Elravo.ServiceApi
{
    /// <summary>
    /// Creates, starts and stops worker threads.
    /// </summary>
    public class WorkerManager
    {
        /// <summary>
        /// Thread stays null until the worker is started. Terminated marks an entry that must not
        /// be started or terminated again.
        /// </summary>
        private sealed class WorkerEntry
        {
            public BaseWorkerThread Worker;
            public Thread Thread;
            public bool Terminated;
            /// <summary>
            /// Set from 0 to 1 with Interlocked.Exchange, so Stopped fires only once even if the
            /// worker thread and the caller race.
            /// </summary>
            public int StoppedRaised;
        }

        private readonly object mLock = new object();
        private readonly List<WorkerEntry> mEntries = new List<WorkerEntry>();

        public Logger Logger { get; set; }

        public event Action<BaseWorkerThread> StartFailed;

        public event Action<BaseWorkerThread> Stopped;

        public void AddWorker(Type aWorkerType, int aUnused)
        {
            if (aWorkerType == null)
            {
                throw new ArgumentNullException("aWorkerType");
            }

            if (!typeof(BaseWorkerThread).IsAssignableFrom(aWorkerType))
            {
                throw new ArgumentException(string.Format("'{0}' is not a worker type.", aWorkerType.FullName), "aWorkerType");
            }

            // The type needs a public parameterless constructor. The worker is created here but
            // not set up or started until StartAll.
            var lWorker = (BaseWorkerThread)Activator.CreateInstance(aWorkerType);
            lock (mLock)
            {
                mEntries.Add(new WorkerEntry { Worker = lWorker });
            }
        }

        public void StartAll(Logger aLogger)
        {
            List<WorkerEntry> lEntries;
            lock (mLock)
            {
                // Copies the list under the lock so workers added during the loop do not disturb
                // it.
                lEntries = new List<WorkerEntry>(mEntries);
            }

            foreach (var lEntry in lEntries)
            {
                // Entries that already have a thread or were terminated are skipped, so a second
                // StartAll call starts only the new workers.
                if (lEntry.Thread != null || lEntry.Terminated)
                {
                    continue;
                }

                var lWorker = lEntry.Worker;
                try
                {
                    lWorker.Setup(aLogger);
                }
                catch (Exception e)
                {
                    // A failed Setup reports StartFailed and then Stopped, and the entry is marked
                    // terminated so it is never started or stopped later.
                    LogException(aLogger, e, "{0}: setup failed", lWorker.Name);
                    Raise(StartFailed, lWorker);
                    lEntry.Terminated = true;
                    RaiseStopped(lEntry);
                    continue;
                }

                // Background threads do not keep the process alive. Each lambda holds its own loop
                // entry.
                lEntry.Thread = new Thread(() => RunWorker(lEntry, aLogger))
                {
                    IsBackground = true,
                    Name = lWorker.Name
                };
                lEntry.Thread.Start();
            }
        }

        public void StopAll()
        {
            List<WorkerEntry> lEntries;
            lock (mLock)
            {
                lEntries = new List<WorkerEntry>(mEntries);
            }

            foreach (var lEntry in lEntries)
            {
                // All flags are raised before any wait, so every worker can wind down at the same
                // time instead of one after another.
                lEntry.Worker.TerminateRequested = true;
            }

            foreach (var lEntry in lEntries)
            {
                var lThread = lEntry.Thread;
                // A worker calling StopAll from its own thread is not joined, because joining the
                // current thread would never return. After 30 seconds only a warning is logged.
                if (lThread != null && lThread != Thread.CurrentThread && !lThread.Join(TimeSpan.FromSeconds(30)))
                {
                    LogWarning(Logger, "{0}: thread did not end within 30 seconds", lEntry.Worker.Name);
                }
            }

            foreach (var lEntry in lEntries)
            {
                // Entries that never got a thread, or are already terminated, are skipped.
                // OnTerminate still runs for a thread that missed the 30-second wait.
                if (lEntry.Thread == null || lEntry.Terminated)
                {
                    continue;
                }

                lEntry.Terminated = true;
                try
                {
                    lEntry.Worker.OnTerminate();
                }
                catch (Exception e)
                {
                    // The worker's own logger is used if Setup set one, otherwise the manager's
                    // logger.
                    LogException(lEntry.Worker.Logger ?? Logger, e, "{0}: termination failed", lEntry.Worker.Name);
                }

                RaiseStopped(lEntry);
            }
        }

        private void RunWorker(WorkerEntry aEntry, Logger aLogger)
        {
            var lWorker = aEntry.Worker;
            bool lStartFailed = false;
            try
            {
                try
                {
                    lWorker.OnStart();
                }
                catch (Exception e)
                {
                    // If OnStart fails, DoWork never runs, and Stopped is raised from the finally
                    // block on this thread.
                    lStartFailed = true;
                    LogException(aLogger, e, "{0}: start failed", lWorker.Name);
                    Raise(StartFailed, lWorker);
                }

                if (!lStartFailed)
                {
                    try
                    {
                        lWorker.DoWork();
                    }
                    catch (Exception e)
                    {
                        // A failing DoWork is only logged. Stopped for that worker is raised later
                        // by StopAll.
                        LogException(aLogger, e, "{0}: worker failed", lWorker.Name);
                    }
                }
            }
            finally
            {
                if (lStartFailed)
                {
                    RaiseStopped(aEntry);
                }
            }
        }

        private void RaiseStopped(WorkerEntry aEntry)
        {
            if (Interlocked.Exchange(ref aEntry.StoppedRaised, 1) == 0)
            {
                Raise(Stopped, aEntry.Worker);
            }
        }

        private void Raise(Action<BaseWorkerThread> aHandler, BaseWorkerThread aWorker)
        {
            if (aHandler == null)
            {
                return;
            }

            // A handler that throws is logged, so it cannot end a worker thread or break StopAll.
            try
            {
                aHandler(aWorker);
            }
            catch (Exception e)
            {
                LogException(Logger, e, "{0}: event handler failed", aWorker.Name);
            }
        }

        private void LogException(Logger aLogger, Exception aException, string aFormat, params object[] aArgs)
        {
            // Falls back to the manager's logger, and then to standard error.
            var lLogger = aLogger ?? Logger;
            if (lLogger != null)
            {
                lLogger.DumpException(aException, aFormat, aArgs);
            }
            else
            {
                Console.Error.WriteLine(string.Format(aFormat, aArgs) + Environment.NewLine + aException);
            }
        }

        private void LogWarning(Logger aLogger, string aFormat, params object[] aArgs)
        {
            // Without any logger, the warning is dropped.
            var lLogger = aLogger ?? Logger;
            if (lLogger != null)
            {
                lLogger.Warning(aFormat, aArgs);
            }
        }
    }
}
