using System;

namespace Elravo.ServiceApi
{
    /// <summary>
    /// A job that the <see cref="Scheduler"/> runs when its NextRunTime (UTC) is due.
    /// </summary>
    public abstract class SchedulerJob
    {
        public string Name { get; set; }

        public SchedulingMode Mode { get; set; }

        public int RunCount { get; set; } = int.MaxValue;

        /// <summary>Seconds between two runs.</summary>
        public int Intervall { get; set; } = 60;

        /// <summary>UTC time of the next run; DateTime.MinValue means due at once.</summary>
        public DateTime NextRunTime { get; set; }

        /// <summary>UTC time of day of the daily run in AUTO mode; DateTime.MinValue means not set.</summary>
        public DateTime Time { get; set; }

        protected abstract void DoWork();

        /// <summary>
        /// Runs the job and arms it for the next run.
        /// </summary>
        internal void Execute()
        {
            var lBefore = NextRunTime;
            try
            {
                DoWork();
            }
            finally
            {
                RunCount--;
                if (NextRunTime == lBefore)
                {
                    var lNow = DateTime.UtcNow;
                    if (Mode == SchedulingMode.AUTO && Time != DateTime.MinValue)
                    {
                        var lTime = Time.Kind == DateTimeKind.Local ? Time.ToUniversalTime() : Time;
                        var lNext = lNow.Date + lTime.TimeOfDay;
                        if (lNext <= lNow)
                        {
                            lNext = lNext.AddDays(1);
                        }

                        NextRunTime = lNext;
                    }
                    else
                    {
                        NextRunTime = lNow.AddSeconds(Math.Max(1, Intervall));
                    }
                }
            }
        }
    }
}
