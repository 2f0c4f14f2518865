/*
 * Keeps a static list of jobs and, once started, polls it from one background thread every 200 ms.
 * Each poll runs the due jobs one after another on that thread. Job exceptions are logged rather
 * than allowed to end the thread. Jobs with no runs left or in Done mode are dropped. RunDueJobs
 * is internal and visible to the test assembly, so a round can be driven with a chosen time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Elravo.Utils;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AwsServer.Tests")]

namespace Elravo.ServiceApi
{
    /// <summary>
    /// Runs the registered jobs, one at a time, on one background thread.
    /// </summary>
    public static class Scheduler
    {
        private const int cPollMilliseconds = 200;

        /// <summary>
        /// sLock guards the job list and the thread fields. sRunLock keeps two callers of
        /// RunDueJobs from running rounds at the same time.
        /// </summary>
        private static readonly object sLock = new object();
        private static readonly object sRunLock = new object();
        private static readonly List<SchedulerJob> sJobs = new List<SchedulerJob>();

        private static Thread sThread;
        private static ManualResetEventSlim sStopSignal;

        public static ILogger Logger { get; set; }

        public static void RegisterJob(SchedulerJob aJob)
        {
            if (aJob == null)
            {
                throw new ArgumentNullException("aJob");
            }

            lock (sLock)
            {
                // Registering the same job twice keeps a single entry, so the job runs at most
                // once per round.
                if (!sJobs.Contains(aJob))
                {
                    sJobs.Add(aJob);
                }
            }
        }

        public static void UnregisterJob(SchedulerJob aJob)
        {
            if (aJob == null)
            {
                return;
            }

            lock (sLock)
            {
                sJobs.Remove(aJob);
            }
        }

        public static void Start()
        {
            lock (sLock)
            {
                // Calling Start while the thread is running does nothing.
                if (sThread != null)
                {
                    return;
                }

                // Each run gets its own signal, captured by its thread, so a later Start never
                // shares the old one.
                var lSignal = new ManualResetEventSlim(false);
                sStopSignal = lSignal;
                sThread = new Thread(() => Run(lSignal))
                {
                    IsBackground = true,
                    Name = "Scheduler"
                };
                sThread.Start();
            }
        }

        public static void Stop()
        {
            Thread lThread;
            ManualResetEventSlim lSignal;
            lock (sLock)
            {
                lThread = sThread;
                lSignal = sStopSignal;
                // The fields are cleared under the lock, so Start can launch a new thread while
                // the old one is still finishing.
                sThread = null;
                sStopSignal = null;
            }

            if (lThread == null)
            {
                return;
            }

            lSignal.Set();
            // A job that calls Stop from the scheduler thread would block forever on Join, so in
            // that case Stop only signals and the loop ends after the current round.
            if (lThread != Thread.CurrentThread)
            {
                if (!lThread.Join(TimeSpan.FromSeconds(30)))
                {
                    var lLogger = Logger;
                    if (lLogger != null)
                    {
                        lLogger.Warning("Scheduler thread did not end within 30 seconds");
                    }
                }
            }
        }

        /// <summary>
        /// Runs every registered job whose NextRunTime is due, then drops the jobs that are finished.
        /// </summary>
        internal static void RunDueJobs(DateTime aNowUtc)
        {
            lock (sRunLock)
            {
                SchedulerJob[] lSnapshot;
                lock (sLock)
                {
                    // The snapshot lets jobs register or unregister other jobs during the round
                    // without changing the list being iterated.
                    lSnapshot = sJobs.ToArray();
                }

                foreach (var lJob in lSnapshot)
                {
                    // A job whose NextRunTime is DateTime.MinValue is due at once.
                    if (lJob.NextRunTime > aNowUtc)
                    {
                        continue;
                    }

                    lock (sLock)
                    {
                        // skip jobs unregistered by an earlier job of this round
                        if (!sJobs.Contains(lJob))
                        {
                            continue;
                        }
                    }

                    try
                    {
                        lJob.Execute();
                    }
                    catch (Exception e)
                    {
                        var lLogger = Logger;
                        if (lLogger != null)
                        {
                            lLogger.DumpException(e, "Scheduler job '{0}' failed", lJob.Name);
                        }
                    }

                    // RunCount starts at int.MaxValue. A job set to RunCount 1 runs once, Execute
                    // lowers the count to 0 in its finally block, and the job is removed here even
                    // if DoWork threw.
                    if (lJob.RunCount <= 0 || lJob.Mode == SchedulingMode.Done)
                    {
                        UnregisterJob(lJob);
                    }
                }
            }
        }

        private static void Run(ManualResetEventSlim aStopSignal)
        {
            // The first round runs at once. Wait returns false after 200 ms to loop again, and
            // true when Stop sets the signal.
            do
            {
                try
                {
                    RunDueJobs(DateTime.UtcNow);
                }
                catch (Exception e)
                {
                    var lLogger = Logger;
                    if (lLogger != null)
                    {
                        lLogger.DumpException(e, "Scheduler failed");
                    }
                }
            }
            while (!aStopSignal.Wait(cPollMilliseconds));

            // The signal is disposed by the thread that waits on it, after the loop has ended;
            // Stop only sets it.
            aStopSignal.Dispose();
        }
    }
}
