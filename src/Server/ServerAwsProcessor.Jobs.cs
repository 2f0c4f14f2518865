/*
 * Runs the processor's background work and writes the SVN access files. StartJobs creates and
 * starts the maintenance monitor and the LDAP connector, then registers the licence updater job
 * with the Scheduler; StopJobs undoes this, and ScheduleLdapSync needs StartJobs to have set
 * LdapConnector first. ScheduleSvnAuthUpdate keeps a single SVN job registered under mSvnJobLock,
 * and that job's work is UpdateSvnAuthFiles, which builds both files from the database's active
 * users and project rights.
 */
using System;
using System.IO;
using System.Text;
using Elravo.ServiceApi;
using Elravo.Server.Shared.Rows;
using Elravo.Utils;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
    public partial class ServerAwsProcessor
    {
        private LicenseUpdaterJob mLicenseUpdaterJob;
        private SvnAuthUpdateJob mSvnAuthUpdateJob;
        /// <summary>
        /// Guards mSvnAuthUpdateJob, which ScheduleSvnAuthUpdate replaces and StopJobs unregisters,
        /// so neither sees a half-swapped reference.
        /// </summary>
        private readonly object mSvnJobLock = new object();

        /// <summary>
        /// An internal SVN server (Apache + mod_dav_svn) reads the access files: switch -svn.url.
        /// </summary>
        public bool InternalSvnAvailable
        {
            // A missing or empty -svn.url switch turns the SVN support off, and UpdateSvnAuthFiles
            // then writes nothing.
            get { return !string.IsNullOrEmpty(InternalSvnUrl); }
        }

        public string InternalSvnUrl
        {
            get { return CommandLineParams.GetSwitchValue("svn.url"); }
        }

        public string InternalSvnRealm
        {
            get { return CommandLineParams.GetSwitchValue("svn.realm", "AWS"); }
        }

        private void StartJobs()
        {
            MaintenanceMonitor = new MaintenanceMonitor(this);
            MaintenanceMonitor.Start();
            LdapConnector = new LdapConnector(this);
            LdapConnector.Start();
            mLicenseUpdaterJob = new LicenseUpdaterJob(this);
            Scheduler.RegisterJob(mLicenseUpdaterJob);
        }

        private void StopJobs()
        {
            if (MaintenanceMonitor != null)
            {
                MaintenanceMonitor.Stop();
            }
            if (LdapConnector != null)
            {
                LdapConnector.Stop();
            }
            Scheduler.UnregisterJob(mLicenseUpdaterJob);
            // Held so a job that ScheduleSvnAuthUpdate registers at the same moment is the one
            // unregistered here.
            lock (mSvnJobLock)
            {
                if (mSvnAuthUpdateJob != null)
                {
                    Scheduler.UnregisterJob(mSvnAuthUpdateJob);
                }
            }
        }

        /// <summary>
        /// Makes the LDAP sync due now.
        /// </summary>
        public void ScheduleLdapSync()
        {
            LdapConnector.NextRunTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Arms one SVN access file update aDelaySeconds ahead, keeping an earlier pending one.
        /// </summary>
        public void ScheduleSvnAuthUpdate(int aDelaySeconds)
        {
            DateTime lDue = DateTime.UtcNow.AddSeconds(aDelaySeconds);
            lock (mSvnJobLock)
            {
                // A fresh job is registered when there is none or its RunCount is zero or below;
                // otherwise the pending one is kept and only moved earlier. Example: job due in 30
                // s, a call with 10 moves it to 10 s, a call with 60 leaves it at 30 s.
                if (mSvnAuthUpdateJob == null || mSvnAuthUpdateJob.RunCount <= 0)
                {
                    mSvnAuthUpdateJob = new SvnAuthUpdateJob(this) { NextRunTime = lDue };
                    Scheduler.RegisterJob(mSvnAuthUpdateJob);
                }
                else if (lDue < mSvnAuthUpdateJob.NextRunTime)
                {
                    mSvnAuthUpdateJob.NextRunTime = lDue;
                }
            }
        }

        /// <summary>
        /// Writes the files the SVN server reads (folder: switch -svn.authpath, default the database folder):
        /// "svn.passwd", the active users with their stored password hash ("login:hash"), and "svn.authz",
        /// per project repository (named by the project Guid) each member's access, "r" for ReadOnly, "rw" above.
        /// </summary>
        public void UpdateSvnAuthFiles()
        {
            if (!InternalSvnAvailable || !Database.IsOpen)
            {
                return;
            }
            // The file names are appended directly to this cleaned folder, with the database
            // folder as the fallback.
            string lFolder = FileUtils.CleanPath(CommandLineParams.GetSwitchValue("svn.authpath", Database.DataBasePath));

            // Only active users; this same list also resolves the rights below, so an inactive
            // member gets no line in svn.authz either.
            var lUsers = Database.GetUserList().FindAll(u => u.Active);
            var lPasswd = new StringBuilder();
            foreach (var lUser in lUsers)
            {
                // One "login:hash" line per user, each ended by a bare "\n".
                lPasswd.AppendFormat("{0}:{1}\n", lUser.LoginName, lUser.Password);
            }

            var lAuthz = new StringBuilder();
            foreach (var lProject in Database.GetProjects(false))
            {
                // Each project gets a section for its repository root, even when no member
                // qualifies and the section stays empty.
                lAuthz.AppendFormat("[{0}:/]\n", lProject.Guid);
                foreach (var lRight in Database.FindPrimaryRightsForProject(lProject))
                {
                    var lUser = lUsers.Find(u => u.Guid == lRight.IdUser);
                    // Rights below ReadOnly and users outside the active list are skipped.
                    // Example: ReadOnly gives "alice = r", Admin gives "alice = rw".
                    if (lUser != null && lRight.RightLevel >= RightLevel.ReadOnly)
                    {
                        lAuthz.AppendFormat("{0} = {1}\n", lUser.LoginName, lRight.RightLevel == RightLevel.ReadOnly ? "r" : "rw");
                    }
                }
                lAuthz.Append('\n');
            }

            // Both files are overwritten on each run, svn.passwd first.
            FileUtils.SaveTextFile(lPasswd.ToString(), lFolder + "svn.passwd");
            FileUtils.SaveTextFile(lAuthz.ToString(), lFolder + "svn.authz");
            Logger.Info("SVN access files written to '{0}'", lFolder);
        }
    }
}
