/*
 * Tests the server's lower layers without a network: the SQLite database (creation from the
 * schema, reopening, row round trips, updates, deactivating a user), the QML parser and writer,
 * the scheduler's due-job pass, and the worker manager's start and stop events. Each database test
 * points the process-wide CommandLineParams at a fresh folder from TestServer.NewFolder before
 * opening, and the database file then appears in that folder. CommandLineParams and the Scheduler
 * are shared by the whole process, which is why the harness turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elravo.Server.Server;
using Elravo.Server.Server.Database;
using Elravo.Server.Shared.Rows;
using Elravo.ServiceApi;
using Elravo.Utils;
using Elravo.Utils.Data;
using Elravo.Utils.Logger;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;
using Xunit;

namespace AwsServer.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes only that test's database.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly string mPath = TestServer.NewFolder();

        /// <summary>
        /// Each call re-points -dbpath at this test's folder before opening, so the database is
        /// created there on the first call and reopened on later calls.
        /// </summary>
        private SqliteDatabase Open()
        {
            // mPath ends with a directory separator (NewFolder appends one), so both "-dbpath=" +
            // mPath and mPath + "ElravoServer.db" form valid paths.
            CommandLineParams.Init(new[] { "-dbpath=" + mPath });
            var lDatabase = new SqliteDatabase { Logger = new DummyLogger() };
            lDatabase.Open(true);
            Assert.True(lDatabase.IsOpen);
            return lDatabase;
        }

        public void Dispose()
        {
            Directory.Delete(mPath, true);
        }

        [Fact]
        public void DatabaseIsCreatedFromTheSchemaAndReopened()
        {
            // The first pass starts from an empty folder and must build the database. The second
            // pass reopens the same file. Every assertion must hold for both a new and a reopened
            // database.
            for (int lPass = 0; lPass < 2; lPass++)
            {
                var lDatabase = Open();
                Assert.True(File.Exists(mPath + "ElravoServer.db"));
                // Version 19 is also the version Version14DatabaseIsUpgradedAtStart expects after
                // a migration.
                Assert.Equal(19, lDatabase.FindRowByPrimaryKey<ServerInfo>("ServerInfo", ServerInfo.ServerInfoGuid).DbSchemaVersion);

                User lAdmin = lDatabase.FindUser("ServerAdmin");
                Assert.True(lAdmin.IsServerAdmin());
                // The hash is built as a client builds it, from the login name, the stored
                // password and a salt. The same salt is passed to ValidateUser, so the right
                // stored password must give a result and a wrong one must give null.
                Assert.NotNull(lDatabase.ValidateUser(lAdmin, AwsUtils.GetPasswordHash("ServerAdmin", TestServer.AdminPassword, "salt", true), "salt"));
                Assert.Null(lDatabase.ValidateUser(lAdmin, AwsUtils.GetPasswordHash("ServerAdmin", "wrong", "salt", true), "salt"));

                lDatabase.ReadLicenseTypes();
                // The seeded database must hold exactly three licence types after
                // ReadLicenseTypes.
                Assert.Equal(3, lDatabase.LicenseList.Count);
                lDatabase.Close();
            }
        }

        [Fact]
        public void RowsOfEachColumnKindRoundTrip()
        {
            var lDatabase = Open();
            var lScm = new PropertyDictionary();
            // The value contains ':', ';' and '=', so the round trip checks that separators inside
            // a dictionary value survive storage.
            lScm["Url"] = "svn://x;y=z";
            var lProject = new Project
            {
                DisplayName = "P1", MainProjectGuid = Guid.NewGuid(), Active = true, IconType = IconType.None,
                CreationTimeStamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), SaveFileVersion = 7, ScmConfiguration = lScm
            };
            Assert.Equal(1, lDatabase.InsertRow(lProject));
            // 1L << 40 is 1,099,511,627,776, which is beyond Int32, so the integer column must
            // keep 64 bits. The byte array checks that blob storage returns the same bytes.
            var lValue = new PropertyValue { IdDefinition = Guid.NewGuid(), ValueInteger = 1L << 40, ValueFloat = 2.5, ValueBlob = new byte[] { 1, 2, 3 } };
            lDatabase.InsertRow(lValue);

            Project lRead = lDatabase.FindRowByPrimaryKey<Project>(lProject.Guid);
            Assert.Equal("P1", lRead.DisplayName);
            Assert.Equal(lProject.MainProjectGuid, lRead.MainProjectGuid);
            Assert.True(lRead.Active);
            // DateTime equality compares ticks and ignores Kind, so this checks that the instant
            // itself survives storage.
            Assert.Equal(lProject.CreationTimeStamp, lRead.CreationTimeStamp);
            Assert.Equal(7, lRead.SaveFileVersion);
            Assert.Equal("svn://x;y=z", lRead.ScmConfiguration["Url"]);
            PropertyValue lReadValue = lDatabase.FindRowByPrimaryKey<PropertyValue>(lValue.Guid);
            Assert.Equal(1L << 40, lReadValue.ValueInteger);
            Assert.Equal(2.5, lReadValue.ValueFloat);
            Assert.Equal(new byte[] { 1, 2, 3 }, lReadValue.ValueBlob);

            var lPublished = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // UpdateRow takes the table name, the primary key and a map from property to new
            // value, and returns the count of changed rows. The null entry checks that a column
            // can be written as null.
            Assert.Equal(1, lDatabase.UpdateRow("Projects", lProject.Guid, new Dictionary<PropertyInfoEx, object>
            {
                { Project.IconTypeProperty, (IconType)3 },
                { Project.LastPublishingTimeStampProperty, lPublished },
                { Project.ExclusiveLockedAtProperty, null }
            }));
            lRead = lDatabase.FindRowByPrimaryKey<Project>(lProject.Guid);
            Assert.Equal((IconType)3, lRead.IconType);
            Assert.Equal(lPublished, lRead.LastPublishingTimeStamp);

            // After deactivation, the one-argument FindUser no longer finds the admin, but
            // FindUser with false still returns the inactive row.
            lDatabase.SetUserActive(User.ServerAdminGuid, false);
            Assert.Null(lDatabase.FindUser("ServerAdmin"));
            Assert.False(lDatabase.FindUser("ServerAdmin", false).Active);
            lDatabase.Close();
        }
    }

    public class QmlTests
    {
        [Fact]
        public void QmlIsParsedAndWritten()
        {
            // The input covers an escaped ampersand in an attribute, a comment, escaped angle
            // brackets in text, and a self-closed empty element.
            var lDocument = QmlDocument.CreateFromString("<Root A=\"1 &amp; 2\"><!-- note --><Child>text &lt;x&gt;</Child><Empty/></Root>");
            QmlElementNode lRoot = lDocument.RootNode;
            Assert.Equal("1 & 2", lRoot.Attributes["A"]);
            // The two-argument indexer returns its second argument when the attribute is absent.
            Assert.Equal("fallback", lRoot.Attributes["B", "fallback"]);
            Assert.Equal("text <x>", ((QmlElementNode)lRoot.SelectSingleNode("/Child")).InnerText);

            // The embedded quote forces the writer to escape the attribute value. The reparse
            // below shows that the value comes back unchanged.
            lRoot.Attributes["Hash"] = "h\"1";
            // With SkipComments the comment must vanish from the output, and without indentation
            // the text stays on one line.
            string lText = lRoot.ToString(new QmlWriteSettings { IndentionMode = IndentionMode.None, SkipComments = true });
            Assert.DoesNotContain("note", lText);
            QmlElementNode lAgain = QmlDocument.CreateFromString(lText).RootNode;
            Assert.Equal("h\"1", lAgain.Attributes["Hash"]);
            Assert.Equal("text <x>", lAgain.Element("Child").InnerText);
            Assert.NotNull(lAgain.Element("Empty"));
        }
    }

    public class SchedulerTests
    {
        /// <summary>
        /// Counts DoWork calls, so the test can see exactly which scheduler passes ran the job.
        /// </summary>
        private class CountingJob : SchedulerJob
        {
            public int Runs;

            protected override void DoWork()
            {
                Runs++;
            }
        }

        [Fact]
        public void DueJobRunsAndIntervalJobRearms()
        {
            // No NextRunTime is set, so this job is due on the first pass. After it runs, its
            // NextRunTime is moved Intervall (60) seconds past that pass, which the check below
            // allows with one second of slack.
            var lJob = new CountingJob { Mode = SchedulingMode.INTERVAL, Intervall = 60 };
            // Trace: at lNow this job is 30 s away and does not run. At lNow + 31 it runs, while
            // the interval job (due at lNow + 60) does not. At lNow + 90 only the interval job
            // runs again, so a Done job with a run behind it is not rerun.
            var lOnce = new CountingJob { Mode = SchedulingMode.Done, RunCount = 1, NextRunTime = DateTime.UtcNow.AddSeconds(30) };
            Scheduler.RegisterJob(lJob);
            Scheduler.RegisterJob(lOnce);
            try
            {
                DateTime lNow = DateTime.UtcNow;
                Scheduler.RunDueJobs(lNow);
                Assert.Equal(1, lJob.Runs);
                Assert.Equal(0, lOnce.Runs);
                Assert.InRange(lJob.NextRunTime, lNow.AddSeconds(59), lNow.AddSeconds(61));

                Scheduler.RunDueJobs(lNow.AddSeconds(31));
                Assert.Equal(1, lJob.Runs);
                Assert.Equal(1, lOnce.Runs);
                Scheduler.RunDueJobs(lNow.AddSeconds(90));
                Assert.Equal(2, lJob.Runs);
                Assert.Equal(1, lOnce.Runs);
            }
            finally
            {
                // The scheduler's job list is process-wide. Unregistering in finally keeps these
                // jobs from running during other tests that call RunDueJobs.
                Scheduler.UnregisterJob(lJob);
                Scheduler.UnregisterJob(lOnce);
            }
        }
    }

    public class WorkerTests
    {
        [Fact]
        public void WorkerWhoseSetupFailsEndsAsStopped()
        {
            // A UDP listener is configured, and InplaceServerHandle is registered as the
            // AwsServerCore package. With this setup the test expects the worker to fail at start.
            CommandLineParams.Init(new[] { "-server", "-listeners=udp://127.0.0.1:10701" });
            ApplicationManifest.Instance.Packages["AwsServerCore"] = new InplaceServerHandle();
            var lEvents = new List<string>();
            var lManager = new WorkerManager();
            lManager.AddWorker(typeof(AwsWorker), -1);
            // The handlers are attached before StartAll, so the failure raised during start is
            // recorded.
            lManager.StartFailed += aWorker => lEvents.Add("StartFailed");
            lManager.Stopped += aWorker => lEvents.Add("Stopped");

            lManager.StartAll(new DummyLogger());
            lManager.StopAll();
            // The order matters: StartFailed must come from StartAll, and Stopped from the later
            // StopAll.
            Assert.Equal(new[] { "StartFailed", "Stopped" }, lEvents);
        }
    }
}
