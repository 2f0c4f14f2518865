/*
 * Synchronizes user accounts from an LDAP directory into the server's user database on a schedule,
 * and checks LDAP logins. ReloadConfig reads the XML settings file for server, credentials, search
 * root, sync schedule and up to four license group names, then Setup builds the LDAP paths from
 * them. Each DoWork cycle runs LoadGroups, then LoadUsers, then SyncDb. LoadUsers searches the
 * members of each configured group and merges them into three lookup dictionaries that share the
 * same UserInfo objects. SyncDb then updates, downgrades or creates database users from those
 * dictionaries. The shared mDataValid flag is cleared by any load failure, so the database is left
 * untouched for that cycle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

using System.DirectoryServices;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Elravo.Comm.Rpc;
using Elravo.Server.Server.Database;
using Elravo.Server.Shared.Rows;
using Elravo.ServiceApi;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Logger;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{

  public class LdapConnector : SchedulerJob
  {
    /// <summary>
    /// Directory data for one account; Id holds the objectGUID as a string and is the key used to
    /// match database users through their ExternalReference.
    /// </summary>
    private class UserInfo
    {
      public string DN { get; set; }
      public string AccountName { get; set; }
      public string DisplayName { get; set; }
      public Guid DataBaseId { get; set; }
      public Guid LicenseType { get; set; }
      public string Id { get; set; }
      public string Mail { get; set; }
      public bool IsActive { get; set; }
      public HashSet<string> Groups { get; private set; }
      public UserInfo()
      {
        Groups = new HashSet<string>();
      }
    }

    /// <summary>
    /// A group read by GetGroup; Members holds the member DNs exactly as returned in the member
    /// attribute.
    /// </summary>
    private class GroupInfo
    {
      public string DN { get; set; }
      public string DisplayName { get; set; }
      public HashSet<string> Members { get; private set; }
      public GroupInfo()
      {
        Members = new HashSet<string>();
      }
    }

    public ServerAwsProcessor Aws { get; private set; }

    public const string JobName = "LDAP Sync";

    /// <summary>
    /// Matches person user objects not marked deleted; GetUserInfos wraps it with a
    /// group-membership clause when a group DN is given.
    /// </summary>
    private const string cUserQuery = "(&(objectCategory=person)(objectClass=user)(!(isDeleted=TRUE)))";
    private const string cGroupQuery = "(&(objectClass=group)(!(isDeleted=TRUE)))";

    /// <summary>
    /// The same value is passed as entropy to both DpApi.Encrypt and DpApi.Decrypt for the stored
    /// password.
    /// </summary>
    private const string cLDAPEntropy = "LDAP Connector encrypted value";

    private const string cAttrType = "Type";
    private const string cTagPassword = "Password";
    private const string cTagDomain = "Domain";
    private const string cTagServer = "Server";
    private const string cTagUser = "Username";
    private const string cTagUseSSL = "UseSSL";
    private const string cTagSearchRoot = "SearchRoot";

    private const string cTagUserGroup = "UserGroup";
    private const string cTagViewerGroup = "ViewerGroup";
    private const string cTagFloatingUserGroup = "FloatingUserGroup";
    private const string cTagMultiUserGroup = "MultiUserGroup";

    /// <summary>
    /// Values of the Password element's Type attribute, compared after lower-casing; plain and
    /// usecfg both cause the password to be encrypted and the settings file rewritten.
    /// </summary>
    private const string cPtPlain = "plain";
    private const string cPtEncrypted = "encrypted";
    private const string cPtUseCfg = "usecfg";

    // Switch for "plain" passowrd for testing
    private const string cPwCfg = "ldap.pw";

    /// <summary>
    /// userAccountControl bits: an account is read only when the normal-account bit is set, and
    /// counts as inactive when the disabled or password-expired bit is set.
    /// </summary>
    private const int cUacNormalAccount = 0x200;
    private const int cUacAccountDisable = 0x2;
    private const int cUacPasswordExpired = 0x800000;

    private static readonly string[] cUserPropsToLoad = new[] { "DistinguishedName", "CN", "sAMAccountName", "userAccountControl", "objectGUID", "Mail" };
    private static readonly string[] cGroupPropsToLoad = new[] { "DistinguishedName", "CN", "member", "objectGUID" };

    private DirectoryEntry mDirectory = null; // Used to create new DirEntries, do not use for accessing properties

    private string mServerPath;
    private string mDomainRootPath;
    private string mDomainPath;

    private string mUserSearchRoot = null;
    private SearchScope mUserSearchScope = SearchScope.Subtree;

    private QmlDocument mCurrentConfig = null;
    private string mConfigFilename = null;

    /// <summary>
    /// Three indexes over the same UserInfo objects, keyed by account name, objectGUID string and
    /// DN, all ignoring case; removals go through RemoveUserFromLists to keep them consistent, and
    /// SyncDb treats whatever remains after matching as new users.
    /// </summary>
    private Dictionary<string, UserInfo> mAccountsByName = null;
    private Dictionary<string, UserInfo> mAccountsById = null;
    private Dictionary<string, UserInfo> mAccountsByDN = null;

    private Dictionary<string, GroupInfo> mGroups;

    /// <summary>
    /// Each group name from the config is used as an entry path below the server path; the matching
    /// GroupInfo field is null when no name is configured or the lookup found nothing.
    /// </summary>
    private string mUsersGroupName = null;
    private GroupInfo mUserGroup = null;

    private string mViewerGroupName = null;
    private GroupInfo mViewerGroup = null;

    private string mFloatingGroupName = null;
    private GroupInfo mFloatingGroup = null;

    private string mMultiUserGroupName = null;
    private GroupInfo mMultiUserGroup = null;

    /// <summary>
    /// Set true at the start of each DoWork and cleared by any exception in LoadGroups or
    /// LoadUsers; SyncDb runs only while it stays true.
    /// </summary>
    private bool mDataValid = false;

    private Logger mLogger;

    public bool ConfigChanged { get; set; }
    public string Server { get; set; }
    public string UserName { get; set; }
    public SecureString Password { get; set; }
    public string Domain { get; set; }
    public bool UseSSL { get; set; }

    public LdapConnector(ServerAwsProcessor aAws)
    {
      Aws = aAws;
      mConfigFilename = ApplicationManifest.Instance.BasePath + "LDAPSettings.xml";
      // Starting true makes the first DoWork cycle load the settings.
      ConfigChanged = true;

      mAccountsByName = new Dictionary<string, UserInfo>(StringComparer.InvariantCultureIgnoreCase);
      mAccountsById = new Dictionary<string, UserInfo>(StringComparer.InvariantCultureIgnoreCase);
      mAccountsByDN = new Dictionary<string, UserInfo>(StringComparer.InvariantCultureIgnoreCase);

      mGroups = new Dictionary<string, GroupInfo>(StringComparer.InvariantCultureIgnoreCase);

      Name = JobName;
    }

    public void Start()
    {
      ConfigChanged = true;

      // A file logger is created only when the ldap.log switch is given; otherwise DummyLogger is
      // used so the mLogger calls below still have an object.
      if (CommandLineParams.HasSwitch("ldap.log"))
      {
        mLogger = new FileLogger(ApplicationManifest.Instance.LogPath + "LDAPConnector.log") { FlushAlways = true };
        mLogger.SetLogLevel(CommandLineParams.GetSwitchValue("ldap.logtype", "FEWAI"));
      }
      else
        mLogger = new DummyLogger();

      // The logger must exist before this call because ReloadConfig logs its result; a failed load
      // is not fatal here, since ConfigChanged stays true and DoWork retries it.
      ReloadConfig();

      Scheduler.RegisterJob(this);
      mLogger.Info("LDAP Connector started");
    }

    public void Stop()
    {
      // The job is unregistered before the logger is disposed and cleared, because DoWork and the
      // methods it calls log through mLogger.
      Scheduler.UnregisterJob(this);
      mLogger.Info("LDAP Connector stopped");
      mLogger.Dispose();
      mLogger = null;
    }

    public bool ReloadConfig()
    {
      // A missing file returns false and leaves ConfigChanged true, so the next DoWork cycle tries
      // again.
      if (!File.Exists(mConfigFilename))
      {
        mLogger.Warning("Configuration file '{0}' not found.", mConfigFilename);
        return false;
      }

      try
      {
        var xrs = new XmlReaderSettings() { IgnoreComments = false, IgnoreWhitespace = false };
        var qml = QmlDocument.CreateFromFile(mConfigFilename, xrs);

        // The overload returns false only for a wrong root element; turning that into an exception
        // routes it through the same catch as parse errors, and ConfigChanged is cleared only on
        // success.
        if (!ReloadConfig(qml))
          throw new XmlException("Root element is not LDAPSettings");
        ConfigChanged = false;
        mLogger.Info("LDAP Connector configuration loaded");
        return true;
      }
      catch (Exception ex)
      {
        mLogger.DumpException(ex, "Failed to parse configuration file '{0}'", mConfigFilename);
        mLogger.Warning("LDAP Connector processing skipped");
        return false;
      }
    }

    public bool ReloadConfig(QmlDocument aConfig)
    {
      // Schedule defaults are reset on every call; elements missing from the file leave Domain,
      // Server, UserName and Password at their previous values, while the search root, group names
      // and UseSSL are reset just below.
      Intervall = 10800; // AutoSync every 3 hours, 10800
      Mode = SchedulingMode.AUTO;
      bool hasplain = false;

      if (aConfig.DocumentElement.TagName != "LDAPSettings")
        return false;

      mCurrentConfig = aConfig;
      mUserSearchRoot = null;
      mUserSearchScope = SearchScope.Subtree;

      mUsersGroupName = null;
      mViewerGroupName = null;
      mFloatingGroupName = null;
      mMultiUserGroupName = null;

      UseSSL = false;

      foreach (var node in aConfig.DocumentElement.Nodes)
      {
        var en = node as QmlElementNode;
        if (en == null)
          continue;

        switch (en.TagName)
        {

          case cTagDomain:
            Domain = en.InnerText;
            break;

          case cTagServer:
            Server = en.InnerText;
            break;

          case cTagUser:
            UserName = en.InnerText;
            break;

          case cTagPassword:
            // A missing Type attribute gives an empty string, so the text is treated as already
            // encrypted and only decrypted.
            var ptype = en.Attributes[cAttrType, string.Empty].ToLowerInvariant();
            var pass = en.InnerText;
            string description;

            if (ptype == cPtPlain)
              hasplain = true;

            // usecfg takes the password from the ldap.pw command-line switch instead of the
            // element text, using an empty string when the switch is absent.
            if (ptype == cPtUseCfg)
            {
              hasplain = true;
              pass = CommandLineParams.GetSwitchValue(cPwCfg, string.Empty);
            }

            // A plain or command-line password is encrypted and written back into the element with
            // Type set to encrypted, and the document is saved at the end of this method.
            if (hasplain)
            {
              pass = DpApi.Encrypt(DpApi.KeyType.System, pass, cLDAPEntropy, cLDAPEntropy);
              en.Attributes[cAttrType] = cPtEncrypted;

              en.Nodes.Clear();
              en.AddText(pass);
            }

            // Every branch reaches this point with the encrypted form in pass, which is decrypted
            // and held as a SecureString.
            Password = DpApi.Decrypt(pass, cLDAPEntropy, out description).ToSecureString();
            break;

          case cTagUseSSL:
            bool useSSL;
            // Any text that does not parse as a boolean, such as "1" or "yes", gives false.
            UseSSL = bool.TryParse(en.InnerText.Trim(), out useSSL) && useSSL;
            break;

          case cTagSearchRoot:
            mUserSearchRoot = en.InnerText;
            // The Type attribute names a SearchScope value, and a missing or unparsable value
            // falls back to Subtree; for example, "OneLevel" searches only the direct children of
            // the root.
            mUserSearchScope = en.Attributes[cAttrType, "Subtree"].SafeParseEnumValue(SearchScope.Subtree);
            break;

          case cTagUserGroup:
            mUsersGroupName = en.InnerText;
            break;

          case cTagViewerGroup:
            mViewerGroupName = en.InnerText;
            break;

          case cTagFloatingUserGroup:
            mFloatingGroupName = en.InnerText;
            break;

          case cTagMultiUserGroup:
            mMultiUserGroupName = en.InnerText;
            break;

        }
      }

      // AutoSyncType selects Interval or Daily; the defaults set here (AUTO mode, 10800 seconds)
      // stay in effect for any other value or when the element is missing.
      var autoSync = aConfig.DocumentElement.SelectSingleNode("/AutoSyncType") as QmlElementNode;
      Mode = SchedulingMode.AUTO;
      Intervall = 10800; // AutoSync every 3 hours, 10800

      if (autoSync != null)
      {
        if (autoSync.InnerText.Equals("Interval", StringComparison.InvariantCultureIgnoreCase))
        {
          var intervalNode = aConfig.DocumentElement.SelectSingleNode("/AutoSyncInterval") as QmlElementNode;

          int interval;
          if (intervalNode != null && int.TryParse(intervalNode.InnerText, out interval))
          {
            // The configured value is read as minutes, clamped to 5..10080 and converted to
            // seconds: 2 gives 300, 90 gives 5400, 20000 gives 604800.
            this.Intervall = 60 * Math.Min(Math.Max(5, interval), 10080);
          }
          else
            Intervall = 10800; // AutoSync every 3 hours, 10800
        }

        if (autoSync.InnerText.Equals("Daily", StringComparison.InvariantCultureIgnoreCase))
        {
          var time = aConfig.DocumentElement.SelectSingleNode("/AutoSyncTime") as QmlElementNode;

          if (time != null)
          {
            DateTime scheduledTime;
            // Accepts HH:mm or HH:mm:ss as local time and stores it as UTC; a value that does not
            // parse leaves Time unchanged.
            if (DateTime.TryParseExact(time.InnerText, new string[] { "HH:mm", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out scheduledTime))
            {
              this.Time = scheduledTime.ToUniversalTime();
            }
          }
        }
      }
      // Setup runs after the loop because it builds the paths from the Domain, Server and UseSSL
      // values read above.
      Setup();

      // Writes the document so the settings file keeps the encrypted password produced in the
      // Password case.
      if (hasplain)
        SaveConfig();

      return true;
    }

    public void SaveConfig()
    {
      if (mCurrentConfig != null)
        mCurrentConfig.SaveToFile(mConfigFilename, new QmlWriteSettings()
        {
          AlignMultiLineComments = true,
          PreferEmptyElement = true,
          IndentionMode = IndentionMode.Tabs,
          UseTabs = true
        });
    }

    /// <summary>
    /// Without the LDAP connector license every login is rejected; otherwise reading NativeObject
    /// forces a bind to the domain path with the given credentials, and any exception from it
    /// counts as an invalid login.
    /// </summary>
    public bool IsValidUser(string aAccountName, string aPassword)
    {
      if (!HasLicense())
        return false;

      try
      {
        using var checkEntry = new DirectoryEntry(mDomainPath, aAccountName, aPassword);
        var o = checkEntry.NativeObject;
        return true;
      }
      catch (Exception)
      {
        mLogger.Attention("Invalid login for user '{0}'", aAccountName);
        return false;
      }
    }

    public bool HasLicense()
    {
      var license = Aws.LicenseManifest;
      return license != null && license.HasLicense(LicenseGlobals.LDAPConnector);
    }

    private void Setup()
    {
      mDirectory = null;

      mDomainRootPath = string.Empty;
      // Domain must be set by this point; "corp.example.com" is built from the last part backwards
      // as "DC=com", then "DC=example,DC=com", then "DC=corp,DC=example,DC=com".
      var parts = Domain.Split('.');

      for (int i = parts.Length - 1; i >= 0; i--)
      {
        mDomainRootPath = "DC=" + parts[i] + mDomainRootPath;
        if (i > 0)
          mDomainRootPath = "," + mDomainRootPath;
      }

      mServerPath = string.Format("LDAP{0}://{1}/", UseSSL ? "S" : "", Server);
      mDomainPath = mServerPath + mDomainRootPath;
    }

    private DirectoryEntry CreateEntry(string aUrl)
    {
      // With no configured UserName the entry binds with the process's own security context;
      // otherwise the configured user and decrypted password are used.
      if (string.IsNullOrEmpty(UserName))
        return new DirectoryEntry(aUrl);
      else
        return new DirectoryEntry(aUrl, UserName, StringUtils.SecureStringToString(Password));
    }

    private SearchResultCollection GetEntries(string aSearchRoot, string aFilter, SearchScope aScope, List<string> aPropsToLoad)
    {
      // Only one directory entry is kept open at a time; the previous one is closed before it is
      // replaced, and LoadUsers and LoadGroups close the last one in their finally blocks.
      if (mDirectory != null)
        mDirectory.Close();

      mDirectory = CreateEntry(mServerPath + aSearchRoot);

      using var ds = new DirectorySearcher(mDirectory, aFilter) { SearchScope = aScope };
      ds.PropertiesToLoad.AddRange(aPropsToLoad.ToArray());
      return ds.FindAll();
    }

    private SearchResult GetEntry(string aEntryName, string[] aPropsToLoad)
    {
      if (mDirectory != null)
        mDirectory.Close();

      mDirectory = CreateEntry(mServerPath + aEntryName);

      using var ds = new DirectorySearcher(mDirectory);
      ds.PropertiesToLoad.AddRange(aPropsToLoad);
      // Base scope reads only the entry named by the path itself, so aEntryName must be a DN below
      // the server path; FindOne returns null when nothing matches.
      ds.SearchScope = SearchScope.Base;

      return ds.FindOne();
    }

    private Dictionary<string, UserInfo> GetUserInfos(string aGroupDN = null, bool aIncludeMemberOf = false)
    {
      var result = new Dictionary<string, UserInfo>();
      // Searches under the configured search root, or under the whole domain root when none is
      // set.
      var searchroot = mUserSearchRoot ?? mDomainRootPath;
      var filter = cUserQuery;

      if (aGroupDN != null)
        filter = string.Format("(&{0}(memberOf:1.2.840.113556.1.4.1941:={1}))", cUserQuery, LdapHelper.EscapeDistName(aGroupDN));

      var propsToLoad = new List<string>(cUserPropsToLoad);
      if (aIncludeMemberOf)
        propsToLoad.Add("memberOf");

      using (var searchResultCollection = GetEntries(searchroot, filter, mUserSearchScope, propsToLoad))
      {
        foreach (SearchResult rs in searchResultCollection)
        {
          var user = new UserInfo()
          {
            DN = LdapHelper.GetString(rs, "DistinguishedName"),
            AccountName = LdapHelper.GetString(rs, "sAMAccountName"),
            DisplayName = LdapHelper.GetString(rs, "CN"),
            Id = LdapHelper.GetOctetString(rs, "objectGUID"),
            DataBaseId = Guid.Empty,
            Mail = LdapHelper.GetString(rs, "mail")
          };

          var flags = LdapHelper.GetInt(rs, "userAccountControl");
          // Example: 0x200 gives an active account, 0x202 (disabled) or 0x800200 (password
          // expired) gives an inactive one, and an account without the 0x200 bit is left out.
          if ((flags & cUacNormalAccount) != 0)
          {
            // Account "must be" active
            user.IsActive = ((flags & (cUacAccountDisable | cUacPasswordExpired)) == 0);
            // The result is keyed by DN, so a repeated DN keeps the last entry.
            result[user.DN] = user;

            if (aIncludeMemberOf)
            {
              //get groups direct only!
              // recursive memberships should be evaluated by Filter
              var rpvc = rs.Properties["memberOf"];
              if (rpvc.Count > 0)
              {
                foreach (var p in rpvc)
                {
                  user.Groups.Add(p.ToString());
                }
              }
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Users are matched by objectGUID string; a known user only has its LicenseType replaced, so
    /// across the calls in LoadUsers the last matching group wins, while an unknown user is added
    /// to all three indexes.
    /// </summary>
    private void MergeUsers(Dictionary<string, UserInfo> aUsers, Guid aLicenseGuid)
    {
      UserInfo info;
      foreach (var user in aUsers.Values)
      {
        if (mAccountsById.TryGetValue(user.Id, out info))
        {
          info.LicenseType = aLicenseGuid;
        }
        else
        {
          user.LicenseType = aLicenseGuid;
          mAccountsById[user.Id] = user;
          mAccountsByName[user.AccountName] = user;
          mAccountsByDN[user.DN] = user;
        }
      }
    }

    private void LoadUsers()
    {
      // The indexes are emptied first so each cycle starts from the directory's current state;
      // after a failure they may hold a partial set, but the cleared mDataValid keeps SyncDb from
      // using it.
      mAccountsById.Clear();
      mAccountsByName.Clear();
      mAccountsByDN.Clear();

      mLogger.Info("Loading users");

      try
      {
        // The call order sets license precedence: a user in both the viewer and multi-user groups
        // ends with DraftMultiUserGuid, and a user only in the users group keeps Guid.Empty.
        if (mUserGroup != null)
        {
          var usersIds = GetUserInfos(mUserGroup.DN);
          MergeUsers(usersIds, Guid.Empty);
        }

        if (mViewerGroup != null)
        {
          var viewerIds = GetUserInfos(mViewerGroup.DN);
          MergeUsers(viewerIds, LicenseGlobals.DraftViewerGuid);
        }

        if (mFloatingGroup != null)
        {
          var floatingIds = GetUserInfos(mFloatingGroup.DN);
          MergeUsers(floatingIds, LicenseGlobals.DraftFloatingMultiUserGuid);
        }

        if (mMultiUserGroup != null)
        {
          var multiIds = GetUserInfos(mMultiUserGroup.DN);
          MergeUsers(multiIds, LicenseGlobals.DraftMultiUserGuid);
        }

        mLogger.Info("{0} Users loaded", mAccountsById.Count);
      }
      catch (Exception ex)
      {
        mLogger.DumpException(ex, "Failed to load users");
        mDataValid = false;
      }
      finally
      {
        if (mDirectory != null)
          mDirectory.Close();
      }
    }

    /// <summary>
    /// The configured name is used as a path below the server path and read with base scope; when
    /// the entry is not found, the method logs this and returns null.
    /// </summary>
    private GroupInfo GetGroup(string aGroupName)
    {
      GroupInfo result = null;

      mLogger.Info("Loading group '{0}'", aGroupName);

      var searchResult = GetEntry(aGroupName, cGroupPropsToLoad);

      if (searchResult != null)
      {
        result = new GroupInfo()
        {
          DN = LdapHelper.GetString(searchResult, "distinguishedname"),
          DisplayName = LdapHelper.GetString(searchResult, "cn")
        };

        var resValue = searchResult.Properties["member"];
        if (resValue.Count > 0)
        {
          foreach (var member in resValue)
          {
            result.Members.Add(member.ToString());
          }
        }
      }
      else
        mLogger.Info("Group '{0}' not found", aGroupName);

      return result;
    }

    private void LoadGroups()
    {
      mLogger.Info("Loading Groups");

      try
      {
        // Each group is reset to null before its lookup, so a name removed from the config, or one
        // not found, leaves no group from an earlier cycle; LoadUsers skips groups that are null.
        mUserGroup = null;
        if (!string.IsNullOrEmpty(mUsersGroupName))
          mUserGroup = GetGroup(mUsersGroupName);

        mViewerGroup = null;
        if (!string.IsNullOrEmpty(mViewerGroupName))
          mViewerGroup = GetGroup(mViewerGroupName);

        mFloatingGroup = null;
        if (!string.IsNullOrEmpty(mFloatingGroupName))
          mFloatingGroup = GetGroup(mFloatingGroupName);

        mMultiUserGroup = null;
        if (!string.IsNullOrEmpty(mMultiUserGroupName))
          mMultiUserGroup = GetGroup(mMultiUserGroupName);
      }
      catch (Exception ex)
      {
        mLogger.DumpException(ex, "Failed to load groups");
        mDataValid = false;
      }
      finally
      {
        if (mDirectory != null)
          mDirectory.Close();
      }
    }

    /// <summary>
    /// Picks a license from the user's direct group DNs in fixed precedence (multi-user, floating,
    /// viewer, then plain users) and sets LicenseType to the first match; false means no configured
    /// group contains the user. Groups is filled only when GetUserInfos runs with aIncludeMemberOf.
    /// </summary>
    private bool UserHasLicense(UserInfo aUser)
    {
      if (mMultiUserGroup != null && aUser.Groups.Contains(mMultiUserGroup.DN))
      {
        aUser.LicenseType = LicenseGlobals.DraftMultiUserGuid;
        return true;
      }

      if (mFloatingGroup != null && aUser.Groups.Contains(mFloatingGroup.DN))
      {
        aUser.LicenseType = LicenseGlobals.DraftFloatingMultiUserGuid;
        return true;
      }

      if (mViewerGroup != null && aUser.Groups.Contains(mViewerGroup.DN))
      {
        aUser.LicenseType = LicenseGlobals.DraftViewerGuid;
        return true;
      }

      if (mUserGroup != null && aUser.Groups.Contains(mUserGroup.DN))
      {
        aUser.LicenseType = Guid.Empty;
        return true;
      }

      return false;
    }

    private void RemoveUserFromLists(UserInfo aUser)
    {
      mAccountsByDN.Remove(aUser.DN);
      mAccountsById.Remove(aUser.Id);
      mAccountsByName.Remove(aUser.AccountName);
    }

    private void CalculateLicenseTypes()
    {
      // The keys are copied first because RemoveUserFromLists changes mAccountsById while the loop
      // runs.
      var keys = new List<string>(mAccountsById.Keys);
      foreach (var key in keys)
      {
        var user = mAccountsById[key];
        //Does user have the necessary license for this account?
        if (!UserHasLicense(user))
          RemoveUserFromLists(user);
      }
    }

    private void UpdateUserRow(User aNewUserValues, User aCurrentUserValues)
    {
      // Only properties that differ are collected, and the row is written with a single UpdateRow
      // call, or not at all when nothing changed.
      var changes = new Dictionary<PropertyInfoEx, object>();

      if (!string.Equals(aNewUserValues.DisplayName, aCurrentUserValues.DisplayName))
        changes[User.DisplayNameProperty] = aNewUserValues.DisplayName;

      if (!string.Equals(aNewUserValues.LoginName, aCurrentUserValues.LoginName))
        changes[User.LoginNameProperty] = aNewUserValues.LoginName;

      if (aNewUserValues.EMail != aCurrentUserValues.EMail)
        changes[User.EMailProperty] = aNewUserValues.EMail;

      if (aCurrentUserValues.CanChangePassword != aNewUserValues.CanChangePassword)
        changes[User.CanChangePasswordProperty] = aNewUserValues.CanChangePassword;

      if (aCurrentUserValues.ExternalReference != aNewUserValues.ExternalReference)
        changes[User.ExternalReferenceProperty] = aNewUserValues.ExternalReference;

      if (aCurrentUserValues.AccountType != aNewUserValues.AccountType)
        changes[User.AccountTypeProperty] = aNewUserValues.AccountType;

      if (aCurrentUserValues.Active != aNewUserValues.Active)
        changes[User.ActiveProperty] = aNewUserValues.Active;

      if (changes.Count > 0)
      {
        mLogger.Info("Updating user '{0}'", aCurrentUserValues.LoginName);
        Aws.Database.UpdateRow("Users", aCurrentUserValues.Guid, changes);
      }
    }

    private void UpgradeUserToLdap(User aUser, UserInfo aInfo)
    {
      // The clone keeps the previous values so UpdateUserRow writes only the fields this sync
      // changed; LDAP accounts are set so they cannot change their password.
      var old = (User)aUser.Clone();

      aUser.LoginName = aInfo.AccountName;
      aUser.DisplayName = aInfo.DisplayName;
      aUser.Active = aInfo.IsActive;
      aUser.ExternalReference = aInfo.Id;
      aUser.EMail = aInfo.Mail;
      aUser.AccountType = AccountType.Ldap;
      aUser.CanChangePassword = false;

      UpdateUserRow(aUser, old);
    }

    private void SyncDb()
    {
      var odbUsers = Aws.Database.GetUserList();

      UserInfo info = null;

      foreach (var dbUser in odbUsers)
      {
        // LDAP-type rows are matched by ExternalReference against the objectGUID string; matched
        // rows are refreshed from the directory, and unmatched ones become inactive Elravo
        // accounts with no external reference.
        if (dbUser.AccountType == AccountType.Ldap)
        {
          if (mAccountsById.TryGetValue(dbUser.ExternalReference, out info))
          {
            //Ok, user exists - but is LoginName changed?
            UpgradeUserToLdap(dbUser, info);
          }
          else
          {
            //Downgrade User
            var oldUserValues = (User)dbUser.Clone();

            dbUser.ExternalReference = null;
            dbUser.AccountType = AccountType.Elravo;
            dbUser.CanChangePassword = true;
            dbUser.Active = false;

            UpdateUserRow(dbUser, oldUserValues);
            mLogger.Info("Degrade user '{0}' to an inactive elravo:draft user", dbUser.LoginName);
          }

          // Matched entries are removed from the indexes, so after this loop they hold only
          // directory users that have no database row.
          if (info != null)
            RemoveUserFromLists(info);
        }
        else
        {
          // Other rows are matched by login name, ignoring case; an Elravo account with that name
          // is converted to LDAP, and the entry is removed either way so no duplicate user is
          // created.
          if (mAccountsByName.TryGetValue(dbUser.LoginName, out info))
          {
            //Ok, existing user - if not upgraded yet, upgrade now

            if (dbUser.AccountType == AccountType.Elravo)
            {
              mLogger.Info("Changing account type to LDAP for elravo user '{0}'", info.AccountName);
              UpgradeUserToLdap(dbUser, info);
            }

            RemoveUserFromLists(info);
          }
        }
      }

      // Add new users
      foreach (var user in mAccountsById.Values)
      {
        // Inactive directory users are not created, although an existing row is still set inactive
        // by the loop above.
        if (!user.IsActive)
        {
          // We skip inactive users
          mLogger.Info("Skipping user creation of inactive user '{0}'", user.AccountName);
          continue;
        }

        try
        {
          var nuser = new User();
          nuser.Guid = Guid.NewGuid();
          nuser.CreationTimestamp = DateTime.UtcNow;

          nuser.CanChangePassword = false;
          nuser.LoginName = user.AccountName;
          nuser.DisplayName = user.DisplayName;
          nuser.Active = user.IsActive;
          nuser.EMail = user.Mail;
          // Each new user gets a fresh Guid, the next numeric id and the license chosen by
          // MergeUsers; a failure is logged and the loop continues with the next user.
          nuser.Id = Aws.Database.GetNextUserId();
          nuser.ExternalReference = user.Id;
          nuser.AccountType = AccountType.Ldap;

          Aws.Database.CreateUser(nuser, new[] { user.LicenseType });
          mLogger.Info("Created user '{0}'", user.AccountName);
        }
        catch (Exception ex)
        {
          mLogger.DumpException(ex, "Failed to created user '{0}'", user.AccountName);
        }
      }
    }

    protected override void DoWork()
    {
      mLogger.Info("Starting new sync cycle");
      // Settings are reloaded only when flagged, and a failed reload skips the whole cycle.
      if (ConfigChanged)
      {
        if (!ReloadConfig())
          return;
      }

      if (!HasLicense())
      {
        // Skip, not licensed
        return;
      }

      // Groups are loaded before users because LoadUsers searches by the group DNs they provide;
      // any failure clears mDataValid, and the database sync is then skipped.
      mDataValid = true;
      LoadGroups();

      if (mDataValid)
        LoadUsers();

      if (mDataValid)
        SyncDb();
      else
        mLogger.Warning("Data not valid, skipping DB sync");

      mLogger.Info("Ending sync cycle");
    }
  }
}
