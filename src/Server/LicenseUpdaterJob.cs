/*
 * A scheduler job in interval mode with a run count of int.MaxValue; each DoWork only sets the
 * next run to one hour after the current UTC time.
 */
using System;

using Elravo.ServiceApi;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Logger;



namespace Elravo.Server.Server
{
  public class LicenseUpdaterJob : SchedulerJob
  {

    public ServerAwsProcessor Aws { get; private set; }

    #region Construction

    public LicenseUpdaterJob(ServerAwsProcessor aAws)
    {
      this.Aws = aAws;
      this.Name = "LicenseUpdater";
      this.Mode = SchedulingMode.INTERVAL;
      this.RunCount = int.MaxValue;
    }

    #endregion Construction

    #region Methods

    protected override void DoWork()
    {

      // check for new license every hour.
      this.NextRunTime = DateTime.UtcNow.AddMinutes(60);
    }


    #endregion Methods
  }
}
