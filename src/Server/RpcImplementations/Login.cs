/*
 * Authenticates a session after finding the user by name. AD accounts are checked by decrypting
 * the sent password and asking the LDAP connector; other accounts are checked by comparing the
 * password hash with the session salt. A valid user is refused if CheckSession finds a matching
 * active session, and must then pass license checks (non-admins) or a client version check (server
 * admins). On success the user row is returned and updated with the login time and, for AD users,
 * a SHA-256 password hash. Other clients are notified, and the session is marked authenticated
 * only at the very end; any failed credential check ends in InvalidPassword.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Comm.Message;
using Elravo.Comm.Processors;
using Elravo.Utils;
using Elravo.Utils.StaticUtils;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;
using Elravo.Tools.Licensing;
using Elravo.Tools.StaticUtils;
using Elravo.Tools.VersionInfo;

namespace Elravo.Server.Server.RpcImplementations
{
    public class LoginImpl : ServerRpcImplementation
    {
        // This data structure holds the minimum version numbers for licensing
        // 2.4.0 -> 2.3.9
        private readonly int[] cV239VersionNumbers = new int[] { 2, 3, 9 };

        #region Constructors ==========================================================================================

        public LoginImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        #endregion
        #region Other Methods =========================================================================================

        /// <summary>
        /// Filter passed to GetFilteredSessionList. It matches a session only when it is active,
        /// belongs to a server admin with the same login name (case-insensitive) as the new user,
        /// and comes from the machine named in the login message; any null input gives false.
        /// </summary>
        bool CheckSession(AwsServerSession aSession, object aContextObject)
        {
            LoginMessage lMessage = mContext.Message as LoginMessage;
            User lNewUser = aContextObject as User;
            if (lMessage == null || lNewUser == null || aSession == null)
            {
                return false;
            }
            if (aSession.State != SessionState.Active)
            {
                return false;
            }
            if (aSession.User == null)
            {
                return false;
            }
            if (!aSession.User.LoginName.Equals(lNewUser.LoginName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (!aSession.User.IsServerAdmin())
            {
                return false;
            }
            if (!lMessage.MachineName.Equals(aSession.MachineName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Implementation of abstract methods ====================================================================

        protected override MessageBase DoWork()
        {
            LoginMessage lMessage = mContext.CommandMessage as LoginMessage;
            if (lMessage == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }
            // A session can log in only once; a second LoginMessage on an authenticated session
            // gives InvalidState.
            if (Session.IsAuthenticated)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            User lCheckUser = Aws.Database.FindUser(lMessage.UserName);
            if (lCheckUser == null)
            {
                // The quick license check runs before UserNotFound is reported.
                QuickValidateLicense(lMessage.AsApiUser);
                throw new AbortProcessingException(RpcStatusCodes.UserNotFound);
            }

            Dictionary<PropertyInfoEx, object> lProperties = new Dictionary<PropertyInfoEx, object>();

            if (lCheckUser.AccountType == AccountType.AD)
            {
                byte[] lEncoded = lMessage.EncryptedPassword;
                string lPassword = null;
                if (lEncoded != null)
                {
                    // The password arrives RSA-encrypted for this session and is decoded as UTF-8
                    // after decryption; a null EncryptedPassword leaves lPassword null and the
                    // account fails.
                    lPassword = new UTF8Encoding().GetString(
                        CryptoUtils.RsaDecrypt(lEncoded, Session.SessionPrivateKey)
                    );
                }

                if (lPassword != null && Aws.LdapConnector.IsValidUser(lCheckUser.LoginName, lPassword))
                {
                    // On success the user is cloned before its license Guids and visibility are
                    // changed, and the password's SHA-256 hash is queued in lProperties for the
                    // update below.
                    lCheckUser = lCheckUser.Clone() as User;
                    lProperties[User.PasswordProperty] = CryptoUtils.GetHashAsString(HashType.Sha256, lPassword);
                }
                else
                {
                    lCheckUser = null;
                }
            }
            else
            {
                // Returns null when the hash does not match, which falls through to
                // InvalidPassword.
                lCheckUser = Aws.Database.ValidateUser(lCheckUser, lMessage.PasswordHash, Session.Salt);
            }

            if (lCheckUser != null)
            {
                // look out for duplicate user entries
                List<AwsServerSession> lSessions = Aws.GetFilteredSessionList(CheckSession, lCheckUser, Session, true);
                // Duplicates are reported without throwing: LoginNotAllowed is set on the envelope
                // with Reason "rc_au" and the machine name of the first matching session.
                if (lSessions.Count > 0)
                {
                    mEnvelope.StatusCode = RpcStatusCodes.LoginNotAllowed;
                    mEnvelope.ErrorTags["Reason"] = "rc_au";
                    mEnvelope.ErrorTags["Machine"] = lSessions[0].MachineName;
                    return null;
                }

                // check licenses
                if (!lCheckUser.IsServerAdmin())
                {
                    QuickValidateLicense(lMessage.AsApiUser);
                    
                    List<Guid> lLicenses = Aws.Database.FindUserLicenses(lCheckUser);
                    // A non-admin needs at least one license Guid, and each one must then pass
                    // LicenseCountsValid; for the floating multi-user license the Reason tag
                    // "rc_fmu" is added before Underlicensed is thrown.
                    if (lLicenses.Count == 0)
                    {
                        throw new AbortProcessingException(RpcStatusCodes.NoCAL);
                    }
                    {
                        lCheckUser.SetLicenseGuids(lLicenses);

                        // test if enough licenses are available
                        foreach (Guid lGuid in lLicenses)
                        {
                            if (!Aws.LicenseCountsValid(lGuid))
                            {
                                if (lGuid == LicenseGlobals.DraftFloatingMultiUserGuid)
                                {
                                    mEnvelope.ErrorTags["Reason"] = "rc_fmu";
                                }
                                throw new AbortProcessingException(RpcStatusCodes.Underlicensed);
                            }
                        }
                    }

                    // manage client ID
                    int lClientId = Aws.Database.GetClientIdForUser(lCheckUser.Id,
                        lMessage.MachineName + "_" + (lMessage.MachineToken ?? string.Empty));
                    // The client id comes from the user id and a key made of machine name, "_" and
                    // machine token, e.g. "PC1_" when the token is null; it is stored on the
                    // session and sent back as "ClientId".
                    Session.ClientId = lClientId;
                    {
                        // login successful; Now send the client id to the client.
                        AwsPropertyDictionary lParams = new AwsPropertyDictionary();
                        lParams.Add(new PropertyValue("ClientId", lClientId));
                        {
                            mPayload.ContentFrags.Add(lParams);
                        }
                    }
                }
                else
                {
                    // assume that only new versions of the server admin will receive the new license keys
                    if (GeneralUtils.CompareVersionNumbers(StringUtils.ConvertVersionToNumbers(Session.ClientVersion),
                        cV239VersionNumbers) < 0)
                    {
                        throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                    }
                    Aws.PushLicenseInfo(new int[] { Session.ConnectionId });
                    Aws.ScheduleLdapSync();
                }

                // everything's fine -> login succesful
                lCheckUser.SetPropertyVisibility(User.UserVisibilityMode.IsOwner);
                mPayload.ContentFrags.Add(lCheckUser);

                // update last login information
                lProperties[User.LastLoginTimestampProperty] = DateTime.UtcNow;
                // One write stores the last-login time plus, for AD accounts, the new password
                // hash.
                Aws.Database.UpdateRow("Users", lCheckUser.Guid, lProperties);

                if (lCheckUser.AccountType != AccountType.Awk)
                {
                    // The SVN auth update is scheduled for every account type except Awk.
                    Aws.ScheduleSvnAuthUpdate(1);
                }

                {
                    // Any exception from notifying, logging or dumping the log is swallowed, so
                    // the login still completes.
                    try
                    {
                        // notify other users
                        ClientNotifyEventMessage lMessageToSend = new ClientNotifyEventMessage((ProcessorBase)Context.Processor);
                        lMessageToSend.EventType = ClientNotificationEventType.UserJoined;
                        lMessageToSend.UserName = lCheckUser.DisplayName;
                        lMessageToSend.GuidRef = lCheckUser.Guid;
                        {
                            Aws.BroadcastToAllButMe(Context, lMessageToSend);
                        }

                        // log the login event
                        Aws.Database.LogEvent(ServerEventType.UserLogIn, lCheckUser, null,
                            string.Format("User '{0}' logged in", lCheckUser), null);

                        if (lCheckUser.IsServerAdmin() && CommandLineParams.HasSwitch("dumpserverlog"))
                        {
                            Aws.Database.DumpServerLog();
                        }
                    }
                    catch
                    {
                        // Possibly server shutting down
                    }

                    AddClientSettings();

                    AwsServerSession lValidatedSession = Session;
                    // The session fields are set only after every check has passed, so an
                    // exception thrown above leaves the session unauthenticated.
                    lValidatedSession.IsAuthenticated = true;
                    lValidatedSession.Username = lCheckUser.LoginName;
                    lValidatedSession.User = lCheckUser;
                    lValidatedSession.MachineName = lMessage.MachineName;
                    lValidatedSession.State = SessionState.Active;

                    // finally update the other clients on license usage
                    Aws.BroadcastFloatingLicenseInfo();

                    return null;
                }
            }

            throw new AbortProcessingException(RpcStatusCodes.InvalidPassword);
        }

        #endregion
    }
}
