/*
 * Packages a call to the given ServerAwsProcessor's UpdateSvnAuthFiles as a scheduler job, set up
 * in its constructor and run through DoWork.
 */
using Elravo.ServiceApi;

namespace Elravo.Server.Server
{
    public class SvnAuthUpdateJob : SchedulerJob
    {
        public const string JobName = "SvnAuthUpdater";
        public ServerAwsProcessor Aws { get; private set; }

        public SvnAuthUpdateJob(ServerAwsProcessor aAws)
        {
            Aws = aAws;
            // Every instance takes the same fixed JobName.
            Name = JobName;
            Mode = SchedulingMode.Done;

            RunCount = 1;
        }

        protected override void DoWork()
        {
            Aws.UpdateSvnAuthFiles();
        }
    }

}
