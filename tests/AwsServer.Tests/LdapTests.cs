/*
 * Runs a server's directory sync and directory login against a temporary LDIF file that stands in
 * for the directory. The constructor writes the connector settings and the LDIF file and points
 * the environment variable at that file, and Dispose undoes all three. Each test builds a
 * TestServer and grants the LDAP connector licence. It then runs a sync through the scheduler and
 * checks the user list. Sync needs that licence: before the grant, only ServerAdmin exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.ServiceApi;
using Elravo.Tools.Licensing;
using Elravo.Utils.Manifests;
using Xunit;

namespace AwsServer.Tests
{
    public class LdapTests : IDisposable
    {
        private const string cLdifSetting = "ELRAVO_LDAP_LDIF";
        /// <summary>
        /// Also used as the objectGUID of the first person, so a user keeps this identity when the
        /// directory later renames their DN, login and mail.
        /// </summary>
        private const string cAnnaGuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        private const string cSettings = @"<LDAPSettings>
  <Domain>example.com</Domain>
  <Server>dc1.example.com</Server>
  <Username>svc-aws</Username>
  <Password Type=""plain"">Svc-Secret1</Password>
  <UserGroup>CN=AWS Users,OU=Groups,DC=example,DC=com</UserGroup>
</LDAPSettings>";

        /// <summary>
        /// Written by the constructor and deleted by Dispose, so a test may overwrite it freely. A
        /// server started afterwards rewrites it with the password encrypted.
        /// </summary>
        private readonly string mSettingsFile = ApplicationManifest.Instance.BasePath + "LDAPSettings.xml";
        /// <summary>
        /// A fresh GUID in "N" format gives each test instance its own file, so tests that run in
        /// parallel never share a directory.
        /// </summary>
        private readonly string mLdifFile = Path.Combine(Path.GetTempPath(), "awstest-" + Guid.NewGuid().ToString("N") + ".ldif");
        /// <summary>
        /// Saved before the constructor overwrites it. Dispose restores it, and a null value
        /// removes the variable again.
        /// </summary>
        private readonly string mOldLdifSetting = Environment.GetEnvironmentVariable(cLdifSetting);

        public LdapTests()
        {
            File.WriteAllText(mSettingsFile, cSettings);
            WriteDirectory("CN=Anna Berg", "anna", "anna@example.com", "CN=Bo Eng,OU=People,DC=example,DC=com");
            // The variable is set last, after the LDIF file exists.
            Environment.SetEnvironmentVariable(cLdifSetting, mLdifFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(cLdifSetting, mOldLdifSetting);
            File.Delete(mSettingsFile);
            File.Delete(mLdifFile);
        }

        /// <summary>
        /// Anna is a direct member of AWS Users, Bo a member through Designers (aNestedMember), Carl a disabled
        /// member, Dora no member.
        /// </summary>
        private void WriteDirectory(string aAnnaRdn, string aAnnaLogin, string aAnnaMail, string aNestedMember)
        {
            string lPeople = ",OU=People,DC=example,DC=com";
            // Records are joined with "\n". Each Person record ends in an empty line, which is the
            // LDIF separator between entries.
            File.WriteAllText(mLdifFile, string.Join("\n",
                "version: 1", "",
                "dn: DC=example,DC=com", "objectClass: domain", "",
                "dn: CN=svc-aws,OU=Service,DC=example,DC=com", "objectClass: user", "sAMAccountName: svc-aws", "userPassword: Svc-Secret1", "",
                "dn: CN=AWS Users,OU=Groups,DC=example,DC=com", "objectClass: group", "cn: AWS Users",
                "member: " + aAnnaRdn + lPeople, "member: CN=Designers,OU=Groups,DC=example,DC=com", "member: CN=Carl Dahl" + lPeople, "",
                "dn: CN=Designers,OU=Groups,DC=example,DC=com", "objectClass: group", "member: " + aNestedMember, "",
                Person(aAnnaRdn + lPeople, aAnnaLogin, aAnnaMail, 512, cAnnaGuid),
                Person("CN=Bo Eng" + lPeople, "bo", "bo@example.com", 512, "8c1f6b3a-2d4e-4f5a-9b6c-7d8e9f0a1b2c"),
                Person("CN=Carl Dahl" + lPeople, "carl", "carl@example.com", 514, "1a2b3c4d-5e6f-4a1b-8c2d-3e4f5a6b7c8d"),
                Person("CN=Dora Falk" + lPeople, "dora", "dora@example.com", 512, "9f8e7d6c-5b4a-4392-8170-6f5e4d3c2b1a")));
        }

        /// <summary>
        /// The cn is cut out of the DN after its three-character prefix, up to the first comma. For
        /// "CN=Bo Eng,OU=..." the comma is at index 9, so Substring(3, 6) gives "Bo Eng".
        /// userAccountControl 512 is a normal account, and 514 adds the disabled bit (2). The "::"
        /// marks a base64 value holding the GUID's raw bytes. The password is the login plus a
        /// fixed suffix.
        /// </summary>
        private static string Person(string aDn, string aLogin, string aMail, int aFlags, string aGuid)
        {
            return string.Join("\n", "dn: " + aDn, "objectCategory: person", "objectClass: user", "cn: " + aDn.Substring(3, aDn.IndexOf(',') - 3),
                "sAMAccountName: " + aLogin, "mail: " + aMail, "userAccountControl: " + aFlags,
                "objectGUID:: " + Convert.ToBase64String(new Guid(aGuid).ToByteArray()), "userPassword: " + aLogin + "-Pw1", "", "");
        }

        private static void Sync(TestServer aServer)
        {
            // Running all jobs due at the current UTC time makes the sync finish before the call
            // returns, so the asserts see its result.
            aServer.Aws.ScheduleLdapSync();
            Scheduler.RunDueJobs(DateTime.UtcNow);
        }

        private static User Find(TestServer aServer, string aLogin)
        {
            // Returns null when no such login exists. SingleOrDefault throws if two users share
            // the login.
            return aServer.Aws.Database.GetUserList().SingleOrDefault(u => u.LoginName == aLogin);
        }

        [Fact]
        public void LdapSync_CreatesTheActiveMembersOfTheUserGroupAndNestedGroups()
        {
            // Inserts the extra elements just before the closing tag. Designers becomes the viewer
            // group, so its nested member gets a viewer licence.
            File.WriteAllText(mSettingsFile, cSettings.Replace("</LDAPSettings>", "<ViewerGroup>CN=Designers,OU=Groups,DC=example,DC=com</ViewerGroup>"
                + "<UseSSL>true</UseSSL><AutoSyncType>Daily</AutoSyncType><AutoSyncTime>18:30</AutoSyncTime></LDAPSettings>"));
            using (var lServer = new TestServer())
            {
                Assert.True(lServer.Aws.LdapConnector.UseSSL);
                // The stored time is compared in local time, so 18:30 is read as a local time of
                // day.
                Assert.Equal(new TimeSpan(18, 30, 0), lServer.Aws.LdapConnector.Time.ToLocalTime().TimeOfDay);
                Sync(lServer);
                // Without the connector licence the sync creates nobody.
                Assert.Equal(new[] { "ServerAdmin" }, lServer.Aws.Database.GetUserList().Select(u => u.LoginName));

                lServer.GrantLicenses(5, 5, 5, LicenseGlobals.LDAPConnector);
                Sync(lServer);

                User lAnna = Find(lServer, "anna");
                Assert.Equal(AccountType.Ldap, lAnna.AccountType);
                Assert.True(lAnna.Active);
                Assert.False(lAnna.CanChangePassword);
                Assert.Equal("Anna Berg", lAnna.DisplayName);
                Assert.Equal("anna@example.com", lAnna.EMail);
                // ExternalReference is the hex form of the same GUID bytes the LDIF carried in
                // base64.
                Assert.Equal(Convert.ToHexString(new Guid(cAnnaGuid).ToByteArray()), lAnna.ExternalReference);
                Assert.Empty(lServer.Aws.Database.FindUserLicenses(lAnna));
                Assert.Equal(AccountType.Ldap, Find(lServer, "bo").AccountType);
                Assert.Equal(new[] { LicenseGlobals.DraftViewerGuid }, lServer.Aws.Database.FindUserLicenses(Find(lServer, "bo")));
                Assert.Null(Find(lServer, "carl"));
                Assert.Null(Find(lServer, "dora"));

                // The Replace hits both the opening and the closing tag, so the root element
                // becomes Settings, and reloading must report failure.
                File.WriteAllText(mSettingsFile, cSettings.Replace("LDAPSettings>", "Settings>"));
                Assert.False(lServer.Aws.LdapConnector.ReloadConfig());
            }
        }

        [Fact]
        public void AdLogin_IsAcceptedWhenTheDirectoryAcceptsTheBind()
        {
            using (var lServer = new TestServer())
            {
                lServer.GrantLicenses(5, 5, 5, LicenseGlobals.LDAPConnector);
                // The user exists as a normal account with a CAL before the sync, so the sync
                // turns the existing login into a directory account.
                lServer.CreateUser("anna", LicenseGlobals.DraftMultiUserGuid);
                Sync(lServer);
                Assert.Equal(AccountType.Ldap, Find(lServer, "anna").AccountType);

                // The second password matches the userPassword written for anna by Person. Each
                // case uses its own connection.
                foreach (var lCase in new[] { Tuple.Create("wrong", RpcStatusCodes.InvalidPassword), Tuple.Create("anna-Pw1", RpcStatusCodes.NoError) })
                {
                    using (var lClient = lServer.Connect())
                    {
                        // The server's public key arrives base64-encoded as SubjectPublicKeyInfo.
                        // The password is sent only RSA-OAEP-SHA1 encrypted with it.
                        string lPubKey = lClient.GetServerInfo().Property("PubKey").Attributes["ValueText"];
                        using (var lRsa = RSA.Create())
                        {
                            lRsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(lPubKey), out _);
                            var lLogin = new LoginMessage
                            {
                                UserName = "anna",
                                MachineName = "Machine-anna",
                                EncryptedPassword = lRsa.Encrypt(Encoding.UTF8.GetBytes(lCase.Item1), RSAEncryptionPadding.OaepSHA1)
                            };
                            Assert.Equal(lCase.Item2, lClient.Call("Login", lLogin).Status);
                        }
                    }
                }
            }
        }

        [Fact]
        public void LdapSync_EncryptsThePlainPassword_AndFollowsRenamesAndRemovals()
        {
            using (var lServer = new TestServer())
            {
                // Read after the server has started: by then the plain password in the settings
                // has been replaced by an encrypted one.
                string lSettings = File.ReadAllText(mSettingsFile);
                Assert.Contains("Type=\"encrypted\"", lSettings);
                Assert.DoesNotContain("Svc-Secret1", lSettings);

                lServer.GrantLicenses(5, 5, 5, LicenseGlobals.LDAPConnector);
                Sync(lServer);
                Guid lAnnaGuid = Find(lServer, "anna").Guid;

                // The first person keeps the same objectGUID but gets a new RDN, login and mail.
                // Designers now points at a DN that does not exist, so the nested member drops out
                // of the user group.
                WriteDirectory("CN=Anna Lind", "anna.lind", "anna.lind@example.com", "CN=Nobody,DC=example,DC=com");
                // Set before the second sync, since the directory file was rewritten in place.
                lServer.Aws.LdapConnector.ConfigChanged = true;
                Sync(lServer);

                User lAnna = Find(lServer, "anna.lind");
                // The record is matched by objectGUID, not by login, so the same user is renamed
                // rather than a new one created.
                Assert.Equal(lAnnaGuid, lAnna.Guid);
                Assert.Equal("Anna Lind", lAnna.DisplayName);
                Assert.Equal("anna.lind@example.com", lAnna.EMail);
                Assert.Null(Find(lServer, "anna"));

                User lBo = Find(lServer, "bo");
                // A member who left the groups is not deleted. The account returns to a local,
                // inactive account, and its directory link is cleared.
                Assert.Equal(AccountType.Elravo, lBo.AccountType);
                Assert.False(lBo.Active);
                Assert.Null(lBo.ExternalReference);
            }
        }
    }
}
