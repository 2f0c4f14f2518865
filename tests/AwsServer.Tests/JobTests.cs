/*
 * End-to-end tests of work done at server start or by scheduled jobs: maintenance messages, SVN
 * access files, CSV user import, admin password reset, signed startup SQL batches, server-log
 * dumps and the schema upgrade. Several tests put request files (ResetAWSPw.req, Startup.sql) into
 * the application's base path before starting a TestServer. Dispose therefore removes those files
 * and the server log from that shared path, plus this test's own folder. Scheduled jobs are driven
 * by calling Scheduler.RunDueJobs with a chosen time instead of waiting for the timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Server.Database;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.ServiceApi;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Logger;
using Elravo.Utils.Manifests;
using Xunit;

namespace AwsServer.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The base path is shared by every server in the process, so files placed there are picked
        /// up by the next server that starts.
        /// </summary>
        private static readonly string sBase = ApplicationManifest.Instance.BasePath;
        private readonly string mFolder = TestServer.NewFolder();

        public void Dispose()
        {
            File.Delete(sBase + "ResetAWSPw.req");
            File.Delete(sBase + "Startup.sql");
            // The Logs folder is removed only when it is empty after deleting ServerLog.csv, so
            // other files in it are kept.
            if (Directory.Exists(sBase + "Logs"))
            {
                File.Delete(sBase + "Logs/ServerLog.csv");
                if (!Directory.EnumerateFileSystemEntries(sBase + "Logs").Any())
                {
                    Directory.Delete(sBase + "Logs");
                }
            }
            Directory.Delete(mFolder, true);
        }

        private static string Value(Reply aReply, string aName)
        {
            var lProperty = aReply.Property(aName);
            // A missing property gives null. Otherwise the text value is returned, or the integer
            // value when there is no text, for example "1" for SvnAvail.
            return lProperty == null ? null : lProperty.Attributes["ValueText"] ?? lProperty.Attributes["ValueInteger"];
        }

        private static void RunMaintenance(TestServer aServer)
        {
            // NextRunTime = MinValue makes the monitor due regardless of its interval, so the next
            // pass runs it.
            aServer.Aws.MaintenanceMonitor.NextRunTime = DateTime.MinValue;
            Scheduler.RunDueJobs(DateTime.UtcNow);
        }

        /// <summary>
        /// A database in mFolder, prepared by aSql, closed again; the server then starts on it.
        /// </summary>
        private TestServer StartOnDatabase(string aSql, params string[] aSwitches)
        {
            CommandLineParams.Init(new[] { "-dbpath=" + mFolder });
            var lDatabase = new SqliteDatabase { Logger = new DummyLogger() };
            lDatabase.Open(true);
            // The SQL is applied to a closed-off database before any server starts. The server
            // then opens the prepared file because its -dbpath points at mFolder.
            lDatabase.ExecuteBatch(aSql);
            lDatabase.Close();
            return new TestServer(aSwitches.Concat(new[] { "-dbpath=" + mFolder }).ToArray());
        }

        private static string Md5(string aText)
        {
            // Convert.ToHexString produces uppercase hex. The import test compares stored
            // passwords with this form.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(aText)));
        }

        private static string Sign(string aSql, DateTime aDay)
        {
            // The signature is the MD5 of the SQL text, the ticks of the day's midnight and a
            // fixed literal suffix. A batch signed with yesterday's date therefore gives a
            // different hash, which is case "b" in StartupBatchSignatureCheck.
            return "Signature: " + Md5(aSql + aDay.Date.Ticks + "STARTUP_BATCH_SIGNING_SECRET");
        }

        [Fact]
        public void MaintenanceMessageIsBroadcastOnChangeAndSentOnConnect()
        {
            // One client is connected but not logged in, and one is logged in as admin. Both must
            // receive the broadcast.
            using (var lServer = new TestServer())
            using (var lAnonymous = lServer.Connect())
            using (var lAdmin = lServer.Login())
            {
                string lFile = lServer.DataPath + "MaintenanceMessage.xml";
                File.WriteAllText(lFile, "<Maintenance Text=\"down at 5\"/>");
                RunMaintenance(lServer);
                foreach (var lClient in new[] { lAnonymous, lAdmin })
                {
                    Assert.Contains("down at 5", lClient.WaitForPush("MaintenanceInfoMessage").Attributes["Message"]);
                }

                // A second run over an unchanged file must push nothing within 300 ms. Only a
                // changed text is broadcast again.
                RunMaintenance(lServer);
                Assert.Null(lAnonymous.WaitForPush("MaintenanceInfoMessage", 300));
                File.WriteAllText(lFile, "<Maintenance Text=\"down at 6\"/>");
                RunMaintenance(lServer);
                Assert.Contains("down at 6", lAnonymous.WaitForPush("MaintenanceInfoMessage").Attributes["Message"]);

                // A client that connects after the change gets the current message as a push once
                // it has sent GetServerInfo.
                using (var lLate = lServer.Connect())
                {
                    Assert.Equal(RpcStatusCodes.NoError, lLate.GetServerInfo().Status);
                    Assert.Contains("down at 6", lLate.WaitForPush("MaintenanceInfoMessage").Attributes["Message"]);
                }

                File.Delete(lFile);
                RunMaintenance(lServer);
                // Deleting the file broadcasts a push without a Message attribute. After that, new
                // clients get no maintenance push at all.
                var lRemoved = lAnonymous.WaitForPush("MaintenanceInfoMessage");
                Assert.NotNull(lRemoved);
                Assert.Null(lRemoved.Attributes["Message"]);
                using (var lLate = lServer.Connect())
                {
                    lLate.GetServerInfo();
                    Assert.Null(lLate.WaitForPush("MaintenanceInfoMessage", 300));
                }
            }
        }

        [Fact]
        public void MaintenanceSearchPathsAndIntervalBounds()
        {
            string lFirst = mFolder + "a", lSecond = mFolder + "b";
            Directory.CreateDirectory(lFirst);
            Directory.CreateDirectory(lSecond);
            // The list holds the first folder, a missing folder, the second folder and the first
            // folder again. While only the second folder has the file, its text is sent. Once the
            // first folder has one, the first folder's text wins.
            string lPaths = string.Join(Path.PathSeparator, lFirst, mFolder + "missing", lSecond, lFirst);
            using (var lServer = new TestServer("-mm.searchpaths=" + lPaths, "-mm.filename=Notice.xml"))
            using (var lClient = lServer.Connect())
            {
                File.WriteAllText(Path.Combine(lSecond, "Notice.xml"), "<M From=\"second\"/>");
                RunMaintenance(lServer);
                Assert.Contains("second", lClient.WaitForPush("MaintenanceInfoMessage").Attributes["Message"]);
                File.WriteAllText(Path.Combine(lFirst, "Notice.xml"), "<M From=\"first\"/>");
                RunMaintenance(lServer);
                Assert.Contains("first", lClient.WaitForPush("MaintenanceInfoMessage").Attributes["Message"]);

                // Pairs of switch value and expected Intervall in seconds: 0 and 1 give 60, 300
                // and 301 give 18000 (300 × 60), and a non-number gives 600. So the value counts
                // minutes, is clamped between 1 and 300, and defaults to 10.
                foreach (var lCase in new[] { Tuple.Create("0", 60), Tuple.Create("1", 60), Tuple.Create("300", 18000), Tuple.Create("301", 18000), Tuple.Create("x", 600) })
                {
                    // The interval is read when a MaintenanceMonitor is constructed, so each new
                    // Init is followed by a new monitor.
                    CommandLineParams.Init(new[] { "-dbpath=" + lServer.DataPath, "-mm.interval=" + lCase.Item1 });
                    Assert.Equal(lCase.Item2, new MaintenanceMonitor(lServer.Aws).Intervall);
                }
            }
        }

        [Fact]
        public void SvnAccessFilesAreWrittenAfterRightsChange()
        {
            using (var lServer = new TestServer("-svn.url=https://svn.example/repos", "-svn.authpath=" + mFolder))
            using (var lAdmin = lServer.Login())
            {
                // Licences are granted before asking for the server info, which must then report
                // SVN as available.
                lServer.GrantLicenses();
                var lInfo = lAdmin.GetServerInfo();
                Assert.Equal("1", Value(lInfo, "SvnAvail"));
                Assert.Equal("https://svn.example/repos", Value(lInfo, "SvnUrl"));
                Assert.Equal("AWS", Value(lInfo, "SvnRealm"));

                var lDatabase = lServer.Aws.Database;
                var lProject = new Project { DisplayName = "P1", MainProjectGuid = Guid.NewGuid(), IconType = IconType.None };
                lDatabase.CreateProject(lProject, lDatabase.FindUser("ServerAdmin"), Guid.Empty);
                User lWriter = lServer.CreateUser("writer", LicenseGlobals.DraftMultiUserGuid);
                lDatabase.InsertRow(new PrimaryRight { IdProject = lProject.Guid, IdUser = lWriter.Guid, RightLevel = RightLevel.User });
                // The pass is run 2 s ahead so that the access-file update after the rights change
                // is due.
                Scheduler.RunDueJobs(DateTime.UtcNow.AddSeconds(2));
                Assert.Contains("writer = rw", File.ReadAllLines(mFolder + "svn.authz"));

                var lCreate = lAdmin.Call("UpdateUser", new UpdateUserMessage
                {
                    CreateNew = true,
                    User = new User { LoginName = "reader", DisplayName = "reader", Password = "HASH", Active = true, Licenses = LicenseGlobals.DraftViewerGuid.ToString() }
                });
                Assert.Equal(RpcStatusCodes.NoError, lCreate.Status);
                // The new user's Guid comes from the User fragment of the UpdateUser reply.
                lDatabase.InsertRow(new PrimaryRight { IdProject = lProject.Guid, IdUser = new Guid(lCreate.Fragment("User").Attributes["Guid"]), RightLevel = RightLevel.ReadOnly });
                // At the current time the password file still lacks reader. At +5 s it has it, so
                // the rewrite after a user change is held back a few seconds.
                Scheduler.RunDueJobs(DateTime.UtcNow);
                Assert.DoesNotContain("reader:HASH", File.ReadAllLines(mFolder + "svn.passwd"));
                Scheduler.RunDueJobs(DateTime.UtcNow.AddSeconds(5));
                string[] lPasswd = File.ReadAllLines(mFolder + "svn.passwd");
                Assert.Contains("reader:HASH", lPasswd);
                Assert.Contains("writer:writer", lPasswd);
                Assert.Contains("ServerAdmin:" + TestServer.AdminPassword, lPasswd);
                string[] lAuthz = File.ReadAllLines(mFolder + "svn.authz");
                // Exact file content: a section per project named "[guid:/]", then one line per
                // user with rw or r by right level, and a final empty line.
                Assert.Equal(new[] { "[" + lProject.Guid + ":/]", "ServerAdmin = rw", "writer = rw", "reader = r", "" }, lAuthz);
            }
            // A server started without SVN switches must report SVN as unavailable.
            using (var lServer = new TestServer())
            using (var lClient = lServer.Connect())
            {
                Assert.Equal("0", Value(lClient.GetServerInfo(), "SvnAvail"));
            }
        }

        [Fact]
        public void CsvUsersAreImportedAtStart()
        {
            string lCsv = mFolder + "users.csv";
            // ';'-separated rows. Jürgen is a full row. bert has no e-mail and no password, so his
            // password becomes his login name. The row with no user name is skipped. The
            // ServerAdmin row must leave the existing admin unchanged, which leaves 3 users in
            // all. Licence letters M and v map to multi-user and viewer, in either case.
            File.WriteAllText(lCsv, "Username;E-Mail;Password;License\r\nJürgen;j@x.org;secret;M\r\nbert;;;v\r\n;nobody@x.org;;M\r\nServerAdmin;;;V\r\n", Encoding.UTF8);
            using (var lServer = new TestServer("-con", "-importusers=" + lCsv, "-useutf8"))
            {
                var lDatabase = lServer.Aws.Database;
                // Each user is looked up again by Guid with true, the form that gives the EMail,
                // Password and Licenses checked here.
                User lJuergen = lDatabase.FindUser(lDatabase.FindUser("Jürgen").Guid, true);
                Assert.Equal("j@x.org", lJuergen.EMail);
                Assert.Equal(Md5("secret"), lJuergen.Password);
                // ignoreCase is true because the Guid text may be stored in a different letter
                // case.
                Assert.Equal(LicenseGlobals.DraftMultiUserGuid.ToString(), lJuergen.Licenses, true);
                User lBert = lDatabase.FindUser(lDatabase.FindUser("bert").Guid, true);
                Assert.Equal(Md5("bert"), lBert.Password);
                Assert.Equal(LicenseGlobals.DraftViewerGuid.ToString(), lBert.Licenses, true);
                Assert.Equal(3, lDatabase.GetUserList().Count);
                Assert.Equal(TestServer.AdminPassword, lDatabase.FindUser("ServerAdmin").Password);
            }
        }

        [Fact]
        public void ImportLicenceLettersAndDefaultEncoding()
        {
            string lCsv = mFolder + "users.csv";
            // Comma-separated, with no e-mail or password columns. Each '?' byte becomes 0xF6,
            // which is ö in Latin-1, so the file is not valid UTF-8. Without -useutf8 the import
            // must still read the name as "Jörg".
            File.WriteAllBytes(lCsv, Encoding.ASCII.GetBytes("Username,License\r\nfranz,F\r\nnora,N\r\nxaver,X\r\nemil,\r\nJ?rg,M\r\n").Select(b => b == '?' ? (byte)0xF6 : b).ToArray());
            using (var lServer = new TestServer("-con", "-importusers=" + lCsv))
            {
                var lDatabase = lServer.Aws.Database;
                Func<string, string> lLicences = n => lDatabase.FindUser(lDatabase.FindUser(n).Guid, true).Licenses ?? string.Empty;
                // F gives floating multi-user, N and X give no licence, and both an empty letter
                // and M give multi-user.
                Assert.Equal(LicenseGlobals.DraftFloatingMultiUserGuid.ToString(), lLicences("franz"), true);
                Assert.Equal(string.Empty, lLicences("nora"));
                Assert.Equal(string.Empty, lLicences("xaver"));
                Assert.Equal(LicenseGlobals.DraftMultiUserGuid.ToString(), lLicences("emil"), true);
                Assert.Equal(LicenseGlobals.DraftMultiUserGuid.ToString(), lLicences("Jörg"), true);
            }
        }

        [Fact]
        public void AdminPasswordIsResetAtStart()
        {
            // An empty request file is enough. The database's admin password is spoiled first, so
            // the later login with AdminPassword works only if the reset ran and the file was
            // consumed.
            File.WriteAllText(sBase + "ResetAWSPw.req", string.Empty);
            using (var lServer = StartOnDatabase("UPDATE Users SET Password='forgotten' WHERE LoginName='ServerAdmin';"))
            {
                Assert.False(File.Exists(sBase + "ResetAWSPw.req"));
                lServer.Login().Dispose();
            }
        }

        [Fact]
        public void SignedStartupBatchIsExecutedOnce()
        {
            string lSql = "UPDATE Users SET EMail='batch@x.org' WHERE LoginName='ServerAdmin';\r\nUPDATE Users SET DisplayName='Batch' WHERE LoginName='ServerAdmin';";
            // Layout: a signature line, one line that is skipped, then the SQL with LF line
            // endings. The signature was computed over the CRLF form, and the test still expects
            // the batch to run.
            File.WriteAllText(sBase + "Startup.sql", Sign(lSql, DateTime.UtcNow) + "\nignored\n" + lSql.Replace("\r\n", "\n"));
            using (var lServer = new TestServer())
            {
                // The batch file is removed after it runs, so it runs only once.
                Assert.False(File.Exists(sBase + "Startup.sql"));
                User lAdmin = lServer.Aws.Database.FindUser("ServerAdmin");
                Assert.Equal("batch@x.org", lAdmin.EMail);
                Assert.Equal("Batch", lAdmin.DisplayName);
            }
        }

        [Fact]
        public void StartupBatchSignatureCheck()
        {
            using (var lServer = new TestServer())
            {
                string lSql = "UPDATE Users SET EMail='{0}' WHERE LoginName='ServerAdmin';";
                // a: one extra hex digit, rejected. b: signed for yesterday, rejected. c:
                // signature over different SQL, rejected. d: lowercase hex, accepted, so the hex
                // comparison ignores case.
                var lCases = new[]
                {
                    Tuple.Create(Sign(string.Format(lSql, "a"), DateTime.UtcNow).Replace("Signature: ", "Signature: 0"), "a", false),
                    Tuple.Create(Sign(string.Format(lSql, "b"), DateTime.UtcNow.AddDays(-1)), "b", false),
                    Tuple.Create(Sign(string.Format(lSql, "x"), DateTime.UtcNow), "c", false),
                    Tuple.Create(Sign(string.Format(lSql, "d"), DateTime.UtcNow).ToLowerInvariant().Replace("signature", "Signature"), "d", true)
                };
                foreach (var lCase in lCases)
                {
                    File.WriteAllText(sBase + "Startup.sql", lCase.Item1 + "\n--\n" + string.Format(lSql, lCase.Item2));
                    lServer.Aws.Database.CheckStartupBatch();
                    // Item3 says whether the batch should have run. A rejected file must stay in
                    // place, and an accepted one must be removed.
                    Assert.Equal(lCase.Item3, lServer.Aws.Database.FindUser("ServerAdmin").EMail == lCase.Item2);
                    Assert.Equal(!lCase.Item3, File.Exists(sBase + "Startup.sql"));
                }
            }
        }

        [Fact]
        public void ServerLogIsDumpedAtAdminLogin()
        {
            using (var lServer = new TestServer("-dumpserverlog"))
            {
                lServer.Login().Dispose();
                // With -dumpserverlog, an admin login writes ServerLog.csv to the log path with
                // this header and a UserLogIn event.
                string[] lLines = File.ReadAllLines(ApplicationManifest.Instance.LogPath + "ServerLog.csv");
                Assert.Equal("Timestamp;EventType;Message;CustomData;User;Project", lLines[0]);
                Assert.Contains(lLines, l => l.Contains("UserLogIn"));
            }
        }

        [Fact]
        public void Version14DatabaseIsUpgradedAtStart()
        {
            using (var lServer = StartOnDatabase("DROP INDEX PrimaryRights_Project;\nDROP INDEX Projects_Active;\nUPDATE ServerInfo SET DbSchemaVersion=14;", "-dumpserverlog", "-db.cache_size=4000"))
            {
                Assert.Equal(19, lServer.Aws.Database.FindRowByPrimaryKey<ServerInfo>("ServerInfo", ServerInfo.ServerInfoGuid).DbSchemaVersion);
                // CountEntries takes a table name followed by a WHERE clause. One row in
                // sqlite_master means the index exists on its table.
                Assert.Equal(1, lServer.Aws.Database.CountEntries("sqlite_master WHERE name='PrimaryRights_Project' AND tbl_name='PrimaryRights'", false));
                Assert.Equal(1, lServer.Aws.Database.CountEntries("sqlite_master WHERE name='Projects_Active' AND tbl_name='Projects'", false));
                Assert.Equal(1, lServer.Aws.Database.CountEntries("pragma_cache_size WHERE cache_size=4000", false));
                lServer.Login().Dispose();
                string lLog = File.ReadAllText(ApplicationManifest.Instance.LogPath + "ServerLog.csv");
                Assert.Contains("DbMigrationStarted", lLog);
                Assert.Contains("DbMigrationFinished", lLog);
            }
        }
    }
}
