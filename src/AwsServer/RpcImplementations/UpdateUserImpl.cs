/*
 * Creates or updates a user account in response to an RPC request. While holding the database lock
 * object, DoWork passes a clone of the received user to CreateUser, or passes the received user
 * itself, together with an auto-downgrade flag, to UpdateUser. After that it adds CAL and
 * component license overviews to the payload. CreateUser checks admin rights, login name
 * uniqueness and license availability, then makes a single database call that creates the user and
 * connects its licenses. UpdateUser works inside one transaction. It reconciles license changes,
 * lowering or removing project rights that the new licenses no longer allow, writes the changed
 * basic fields through UpdateUserRow, commits, and then refreshes and broadcasts. Soft failures
 * are reported through mEnvelope's status code and "Reason" tag instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Utils.Qml;

namespace Elravo.Server.Server.RpcImplementations
{
    public class UpdateUserImpl : ServerRpcImplementation
    {
        public UpdateUserImpl( RpcImplementation aOther )
            : base( aOther )
        {
        }

        public UpdateUserImpl( RequestContext aContext )
            : base( aContext )
        {
        }

        /// <summary>
        /// A null user gives DataInconsistent and a caller who is not a server admin gives
        /// AccessDenied. The Guid, creation timestamp and CanChangePassword are always set by the
        /// server, which overwrites any client values.
        /// </summary>
        private void CreateUser( User aUser )
        {
            if ( aUser == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.DataInconsistent );
            }

            if ( !Session.User.IsServerAdmin() )
            {
                throw new AbortProcessingException( RpcStatusCodes.AccessDenied );
            }

            aUser.Guid = Guid.NewGuid();
            aUser.CreationTimestamp = DateTime.UtcNow;
            aUser.CanChangePassword = true;
            // Only generic User accounts fall back to the display name; other account types keep
            // the login name exactly as sent.
            if ( aUser.AccountType == AccountType.User && string.IsNullOrEmpty( aUser.LoginName ) )
            {
                // if no login name was provided for generic user, we assume that the display name can be taken
                aUser.LoginName = aUser.DisplayName;
            }

            // verify that the user does not already exist
            User lExistingUser = Aws.Database.FindUser( aUser.LoginName );
            // Returning here leaves the envelope status as the only result: no row is written, and
            // DoWork still adds the license overviews.
            if ( lExistingUser != null )
            {
                mEnvelope.StatusCode = RpcStatusCodes.CantCreateUser;
                mEnvelope.ErrorTags[ "Reason" ] = "rc_uau"; // "user already in use"
                return;
            }

            // verify that the user could be connected to the chosen licenses
            List<Guid> lRequestedLicenses = AwsUtils.GetGuidsFromString( aUser.Licenses );
            // Every requested license is checked before anything is written, and the first
            // unavailable one ends the request. A Licenses string that yields no Guids skips this
            // loop.
            foreach ( var lGuid in lRequestedLicenses )
            {
                if ( !Aws.LicenseAvailable( lGuid ) )
                {
                    mEnvelope.StatusCode = RpcStatusCodes.CantCreateUser;
                    mEnvelope.ErrorTags[ "Reason" ] = "rc_nmul"; // "no matching license left"
                    return;
                }
            }

            // user creation and connection to the licenses happens within one database transaction
            aUser.Id = Aws.Database.GetNextUserId();
            // The Id is allocated before the insert. Any exception from the insert is turned into
            // DatabaseException, with the exception's text as the message.
            try
            {
                Aws.Database.CreateUser( aUser, lRequestedLicenses.ToArray() );
            }
            catch ( Exception lException )
            {
                throw new AbortProcessingException( RpcStatusCodes.DatabaseException, lException.ToString() );
            }

            // reload the user data so that we have the license
            lExistingUser = Aws.Database.FindUser( aUser.Guid, true );
            if ( lExistingUser == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.DatabaseException );
            }

            // The reloaded row, which now includes its licenses, is filtered for client visibility
            // before it goes into the payload.
            lExistingUser.SetPropertyVisibility( User.UserVisibilityMode.FilterForClient );
            mPayload.ContentFrags.Add( lExistingUser );

            Aws.Database.LogEvent( ServerEventType.UserCreated, Session.User, null,
                                   string.Format( "User '{0}' created user '{1}'.", Session.User.ToString(), lExistingUser.ToString() ) );

            // The SVN authorization update is queued only after the user row exists.
            Aws.ScheduleSvnAuthUpdate( 3 );
        }

        /// <summary>
        /// With aAutoDowngrade set to true, project rights above what the new licenses allow are
        /// lowered or deleted. With false, those projects are reported under DowngradeRequired and
        /// nothing is changed. Users who are not server admins may update only themselves.
        /// </summary>
        private void UpdateUser( User aUser, bool aAutoDowngrade )
        {
            // verify that the passed user data exists
            var lExistingUser = Aws.Database.FindUser( aUser.Guid, true );
            if ( lExistingUser == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.UserNotFound );
            }

            if ( !Session.User.IsServerAdmin() && Session.User.Guid != aUser.Guid )
            {
                throw new AbortProcessingException( RpcStatusCodes.AccessDenied );
            }

            // verify that there isn't another user with the desired new login name already
            // (a generic user's changed display name becomes its login name, see UpdateUserRow)
            User lUserWithNewName = Aws.Database.FindUser( lExistingUser.AccountType == AccountType.User && !string.Equals( aUser.DisplayName, lExistingUser.DisplayName ) ? aUser.DisplayName : aUser.LoginName );
            // A match with the same Guid is the user itself, so keeping the current name does not
            // conflict. For example, renaming generic user "A" to "B" looks up "B"; for other
            // account types the lookup uses LoginName.
            if ( lUserWithNewName != null && lUserWithNewName.Guid != lExistingUser.Guid )
            {
                mEnvelope.StatusCode = RpcStatusCodes.CantUpdateUser;
                mEnvelope.ErrorTags[ "Reason" ] = "rc_uau"; // "user already in use"
                return;
            }

            // One transaction covers the right downgrades, the license connects and disconnects,
            // and the row update. Any exception inside it rolls everything back and is rethrown.
            var lTransaction = Aws.Database.BeginTransaction();
            if (lTransaction == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.DatabaseException );
            }

            var lActionLogInfos = new List<ActionLogInfo>();

            // The stored password is captured before the update so the broadcast check further
            // down can still compare against it after lExistingUser is reloaded.
            string lOldPassword = lExistingUser.Password;

            // The license block runs only when the Licenses string differs and is non-empty, the
            // caller is a server admin and the target is not. A null or empty Licenses value
            // therefore leaves the user's licenses untouched.
            try
            {
                // the server admin user can't be downgraded
                if ( aUser.Licenses != lExistingUser.Licenses && !string.IsNullOrEmpty( aUser.Licenses ) && Session.User.IsServerAdmin() && !aUser.IsServerAdmin() )
                {
                    // verify that the user has no primary rights assigned that are higher then what the
                    // new set of licenses allows. If there are such primary rights, the user would need to
                    // be downgraded
                    RightLevel lCurrentMaximumRightLevel = AwsUtils.GetMaximumRightLevelForLicenses( lExistingUser.Licenses );
                    // The right levels are compared as enum values, and the project rights are
                    // examined only when the new maximum is lower than the current one.
                    RightLevel lNewMaximumRightLevel = AwsUtils.GetMaximumRightLevelForLicenses( aUser.Licenses );

                    if ( lCurrentMaximumRightLevel > lNewMaximumRightLevel )
                    {
                        var lUserPrimaryRights = Aws.Database.FindPrimaryRightsForUser( aUser );

                        if ( !lUserPrimaryRights.TrueForAll( ( x ) => x.RightLevel <= lNewMaximumRightLevel ) )
                        {
                            // Nothing has been written yet at this point. The rollback discards
                            // the transaction, the affected project names go into the payload, and
                            // projects whose rows are missing are left out of the list.
                            if ( !aAutoDowngrade )
                            {
                                // auto-downgrade not allowed, so we report the projects to the user
                                // to see if the issue requires intervention
                                mEnvelope.StatusCode = RpcStatusCodes.DowngradeRequired;
                                foreach ( var lPrimaryRight in lUserPrimaryRights.Where( ( x ) => x.RightLevel > lNewMaximumRightLevel ) )
                                {
                                    Project lProject = Aws.Database.FindRowByPrimaryKey<Project>( lPrimaryRight.IdProject );
                                    if ( lProject != null )
                                    {
                                        lActionLogInfos.Add( new ActionLogInfo( ActionLogInfo.LicenseAction.DowngradeRequired, lProject.ToString() ) );
                                    }
                                }
                                mPayload.ContentFrags.Add( ActionLogInfo.GetActionLogInfos( lActionLogInfos ) );

                                // any changes are reversed..
                                lTransaction.Rollback();

                                return;
                            }

                            // downgrade the user rights in those primary rights..
                            for ( int i = 0; i < lUserPrimaryRights.Count; i++ )
                            {
                                // A right above the new maximum is deleted when the maximum is
                                // NoAccess and lowered to the maximum otherwise. For example, an
                                // RW right with a new maximum of NoAccess is deleted and logged as
                                // RemovedFromProject.
                                if ( lUserPrimaryRights[ i ].RightLevel > lNewMaximumRightLevel )
                                {
                                    if ( lNewMaximumRightLevel == RightLevel.NoAccess )
                                    {
                                        Aws.Database.DeleteRow( lUserPrimaryRights[ i ], lTransaction );
                                    }
                                    else
                                    {
                                        lUserPrimaryRights[ i ].RightLevel = lNewMaximumRightLevel;
                                        Aws.Database.UpdatePrimaryRight( lUserPrimaryRights[ i ], lTransaction );
                                    }

                                    // here we pick up the project to be able to give a propper msg..
                                    Project lProject = Aws.Database.FindRowByPrimaryKey<Project>( lUserPrimaryRights[ i ].IdProject );
                                    if ( lProject != null )
                                    {
                                        lActionLogInfos.Add( new ActionLogInfo( ( lNewMaximumRightLevel == RightLevel.NoAccess ? ActionLogInfo.LicenseAction.RemovedFromProject : ActionLogInfo.LicenseAction.Downgraded ), lProject.DisplayName ) );
                                        // The project notice is posted only when the project row
                                        // is found.
                                        Aws.PostUpdateUserInProject( aUser.Guid, lProject.Guid, lNewMaximumRightLevel );
                                    }
                                }
                            }
                        }
                    }

                    // get the licenses the user was connected to
                    List<Guid> lOldUserLicenses = AwsUtils.GetGuidsFromString( lExistingUser.Licenses );
                    // and the set of licenses the user should be connected to
                    List<Guid> lNewUserLicenses = AwsUtils.GetGuidsFromString( aUser.Licenses );
                    // generate a list of licenses the user is missing
                    List<Guid> lLicensesToConnect = new List<Guid>( ( lNewUserLicenses.Except( lOldUserLicenses ) ) );
                    // and a list of licenses the user shouldn't be connected to anymore
                    List<Guid> lLicensesToDisconnect = new List<Guid>( lOldUserLicenses.Except( lNewUserLicenses ) );

                    // Except gives the two set differences. For example, old {A,B} and new {B,C}
                    // connect C and disconnect A. A failed connect throws NoCALAvailable, which
                    // the catch below turns into a rollback.
                    foreach ( var lLicenseGuid in lLicensesToConnect )
                    {
                        if ( !Aws.LicenseAvailable( lLicenseGuid ) ||
                             !Aws.Database.ConnectUserWithLicense( aUser, lLicenseGuid, lTransaction ) )
                        {
                            // should never ever happen...
                            throw new AbortProcessingException( RpcStatusCodes.NoCALAvailable );
                        }
                    }
                    // A failed disconnect throws DatabaseException, which also rolls back the
                    // whole transaction.
                    foreach ( var lLicenseGuid in lLicensesToDisconnect )
                    {
                        if ( !Aws.Database.DisconnectUserFromLicense( aUser, lLicenseGuid, lTransaction ) )
                        {
                            throw new AbortProcessingException( RpcStatusCodes.DatabaseException );
                        }
                    }
                }

                // update values that need not be verified, logged or otherwise treated specially
                UpdateUserRow( aUser, lExistingUser, lTransaction );

                // Commit happens only after the licenses and the row have both been written.
                lTransaction.Commit();
            }
            catch ( Exception )
            {
                lTransaction.Rollback();
                throw;
            }

            // make sure we don't use stale data from cache
            lExistingUser = Aws.Database.FindUser( aUser.Guid, true );
            if ( lExistingUser == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.UserNotFound );
            }

            // The user counts as online when any session from Aws.GetSessions(true) is logged in
            // with this Guid.
            lExistingUser.IsOnline = Aws.GetSessions( true ).FirstOrDefault( ( aSession ) => aSession.User != null && ( aSession.User.Guid == lExistingUser.Guid ) ) != null;
            lExistingUser.SetPropertyVisibility( User.UserVisibilityMode.FilterForClient );

            // The lock manager gets the reloaded row rather than the client copy.
            Aws.LockManager.UpdateLockerInfo( lExistingUser );

            mPayload.ContentFrags.Add( lExistingUser );
            // The action log list is empty when no downgrade took place.
            mPayload.ContentFrags.Add( ActionLogInfo.GetActionLogInfos( lActionLogInfos ) );

            Aws.Database.LogEvent( ServerEventType.UserPropertiesChanged, Session.User, null,
                                   string.Format( "Properties of user '{0}' were updated by '{1}'.", lExistingUser.ToString(), Session.User.ToString() ) );

            Aws.ScheduleSvnAuthUpdate( 3 );


            // has the password been changed?  then broadcast it to the user's session
            try
            {
                // A broadcast happens only when a server admin sets a non-empty password for a
                // user who is not a server admin, and it differs, ignoring case, from the old
                // stored value. Any exception raised while notifying is swallowed, so the
                // committed update still returns its payload.
                if ( Session.User.IsServerAdmin() && !lExistingUser.IsServerAdmin() && !string.IsNullOrEmpty( aUser.Password ) && !string.Equals( aUser.Password, lOldPassword, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    List<AwsServerSession> lSessions = Aws.GetFilteredSessionList( ( s, o ) => s.User != null && s.User.Guid == aUser.Guid, null, Session, true );
                    if ( lSessions != null && lSessions.Count > 0 )
                    {
                        var lMessage = new PasswordChangedEventMessage( Aws ) { UserName = aUser.LoginName, Password = aUser.Password };
                        Aws.BroadcastToSessionList( Context, lMessage, lSessions );
                    }
                }
            }
            catch
            {
            }

            Aws.BroadcastFloatingLicenseInfo();
        }

        /// <summary>
        /// Applies only to generic User accounts and collects only the properties that changed. A
        /// new display name also becomes the login name, and a password is written only when it is
        /// non-empty and differs, ignoring case.
        /// </summary>
        private void UpdateUserRow( User aNewUserValues, User aCurrentUserValues, System.Data.Common.DbTransaction aTransaction )
        {
            // this function is not used for LDAP users
            if ( aCurrentUserValues.AccountType != AccountType.User )
            {
                return;
            }

            Dictionary<PropertyInfoEx, object> lValues = new Dictionary<PropertyInfoEx, object>();

            if ( !string.Equals( aNewUserValues.DisplayName, aCurrentUserValues.DisplayName ) )
            {
                lValues[ User.DisplayNameProperty ] = aNewUserValues.DisplayName;
                lValues[ User.LoginNameProperty ] = aNewUserValues.DisplayName;
            }

            if ( aNewUserValues.EMail != aCurrentUserValues.EMail )
            {
                lValues[ User.EMailProperty ] = aNewUserValues.EMail;
            }

            if ( !string.IsNullOrEmpty( aNewUserValues.Password ) && !string.Equals( aNewUserValues.Password, aCurrentUserValues.Password, StringComparison.InvariantCultureIgnoreCase ) )
            {
                lValues[ User.PasswordProperty ] = aNewUserValues.Password;
            }

            if ( aCurrentUserValues.MustChangePassword != aNewUserValues.MustChangePassword )
            {
                lValues[ User.MustChangePasswordProperty ] = aNewUserValues.MustChangePassword;
            }

            Aws.Database.UpdateRow( "Users", aCurrentUserValues.Guid, lValues, aTransaction );
        }

        /// <summary>
        /// Create gets a clone so the server-assigned fields do not change the message's user.
        /// NoDowngradeAllowed is inverted into the auto-downgrade flag. The name uniqueness check
        /// and the write both happen under the database lock object, and the license overviews are
        /// built after that lock is released.
        /// </summary>
        protected override Elravo.Comm.Message.MessageBase DoWork()
        {
            UpdateUserMessage lMessage = Context.CommandMessage as UpdateUserMessage;
            if ( lMessage == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.MandatoryParameterMissing );
            }

            User lUser = lMessage.User;

            lock ( Aws.Database.GetLockObject() )
            {
                if ( lMessage.CreateNew )
                {
                    CreateUser( lUser.Clone() as User );
                }
                else
                {
                    UpdateUser( lUser, !lMessage.NoDowngradeAllowed );
                }
            }

            LicenseOverview lLicenseOverview = new LicenseOverview( Context );
            mPayload.ContentFrags.Add( lLicenseOverview.CreateCalInfo() );
            mPayload.ContentFrags.Add( lLicenseOverview.CreateCompInfo() );

            return null;
        }
    }
}
