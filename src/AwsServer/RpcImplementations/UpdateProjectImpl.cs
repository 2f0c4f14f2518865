/*
 * Handles one request that either creates a new project or updates an existing one. DoWork checks
 * the message and the login, then, while holding Aws.ExclusiveLock, calls CreateProject or
 * UpdateProject depending on the CreateNew flag. Both paths write through Aws.Database, log an
 * event, add the project with its calculated properties to mPayload, and notify other sessions.
 * UpdateProject first checks licensing, existence and the active state, then lets CheckUpdateMode
 * accept or refuse the requested mode. A refusal either throws AbortProcessingException or, for
 * lock conflicts, leaves a status and error tags on mEnvelope.
 */
using System;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Rows;
using Elravo.Utils.Qml;

namespace Elravo.Server.Server.RpcImplementations
{
    public class UpdateProjectImpl : ServerRpcImplementation
    {
        public UpdateProjectImpl( RpcImplementation aOther )
            : base( aOther )
        {
        }

        public UpdateProjectImpl( RequestContext aContext )
            : base( aContext )
        {
        }

        /// <summary>
        /// Needs a write license and no project already open in this session. It fills in
        /// server-side fields before inserting the row: a Guid.Empty sent by the client is replaced
        /// with a new Guid, and any other Guid is kept as sent.
        /// </summary>
        private void CreateProject( UpdateProjectMessage aMessage )
        {
            if ( !Session.User.HasWriteLicense() )
            {
                throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "not licensed for creation" );
            }

            if ( Session.CurrentProject != null )
            {
                throw new AbortProcessingException( RpcStatusCodes.InvalidState, "Another project already opened." );
            }

            Project lProject = aMessage.Project;
            if ( lProject.Guid == Guid.Empty )
            {
                lProject.Guid = Guid.NewGuid();
            }
            lProject.LastPublishingTimeStamp = DateTime.UtcNow;

            // A new project always starts exclusively locked. The lock owner fields record the
            // creating session's machine name and the user's display name and Guid.
            lProject.ExclusivelyLocked = true;

            if ( lProject.ExclusivelyLocked )
            {
                lProject.ExclusiveLockedAt = Session.MachineName;
                lProject.LockerName = Session.User.DisplayName;
                lProject.IdLocker = Session.User.Guid;
            }

            // The creator gets RW on the returned row, and the template Guid from the message is
            // passed to the database layer together with the creating user.
            lProject.RightLevel = RightLevel.RW;
            Aws.Database.CreateProject( lProject, Session.User, aMessage.TemplateProjectGuid );

            Aws.Database.LogEvent( ServerEventType.ProjectCreated, Session.User, lProject, string.Format( "Project '{0}' created.", lProject.ToString() ) );

            // Calculated properties are set after the insert, so the copy added to the payload
            // carries them.
            Aws.SetCalculatedProjectProperties( Session, lProject );
            mPayload.ContentFrags.Add( lProject );

            // Setting CurrentProject only after a successful insert means that a second create in
            // the same session fails the check above until CurrentProject is cleared again.
            Session.CurrentProject = lProject;
            Aws.ProjectsChanged( Context );
        }

        /// <summary>
        /// Returns true when the update may proceed. It returns false after putting LocksPresent
        /// and error tags on mEnvelope, and throws for missing rights or an unknown mode. Every
        /// mode first needs an RW primary right for the caller on this project.
        /// </summary>
        private bool CheckUpdateMode( Project aNewProjectInfo, ProjectUpdateMode aMode )
        {
            // only project admins are allowed to change project properties
            PrimaryRight lPrimaryRight = Aws.Database.FindPrimaryRight( Session.User, aNewProjectInfo );
            if ( lPrimaryRight == null || lPrimaryRight.RightLevel != RightLevel.RW )
            {
                throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "Only allowed for project admins" );
            }

            switch ( aMode )
            {
                // Updating the publishing timestamp and downgrading the lock both require the
                // target to be the project currently open in this session.
                case ProjectUpdateMode.PublishingTimestampOnly:
                    if ( Session.CurrentProject.Guid != aNewProjectInfo.Guid )
                    {
                        throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "Only allowed for open projects" );
                    }
                    break;
                case ProjectUpdateMode.ExclusiveLockToRegularLock:
                    if ( Session.CurrentProject.Guid != aNewProjectInfo.Guid )
                    {
                        throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "Only allowed for open projects" );
                    }
                    // The lock can only be downgraded when this session's open copy holds the
                    // exclusive lock.
                    if ( !Session.CurrentProject.ExclusivelyLocked )
                    {
                        throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "need exclusive opened project" );
                    }
                    break;
                // An upgrade is refused while anything still holds or works on the project. For
                // example, 2 locks and 0 workers give the tags "#Locks" = "2" and "#Users" = "0",
                // and the method returns false.
                case ProjectUpdateMode.RegularLockToExclusiveLock:
                    // verify that there are no other locks or workers on the project
                    var lLocks = Aws.LockManager.GetLocks( aNewProjectInfo.Guid );
                    int lWorkers = Aws.GetUsersWorkingOnProject( aNewProjectInfo.Guid ).Count;
                    if ( lLocks.Count > 0 || lWorkers > 0 )
                    {
                        mEnvelope.StatusCode = RpcStatusCodes.LocksPresent;
                        mEnvelope.ErrorTags[ "Reason" ] = "rc_lou"; // locks or users
                        mEnvelope.ErrorTags[ "#Locks" ] = "" + lLocks.Count;
                        mEnvelope.ErrorTags[ "#Users" ] = "" + lWorkers;
                        return false;
                    }
                    break;
                // Any mode value not listed above is rejected.
                default:
                    throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "Invalid mode" );
            }

            return true;
        }


        /// <summary>
        /// The checks run in this order: server admin or write license, then the row exists, then
        /// deactivated projects are limited to server admins, then the mode check. Only when all of
        /// them pass is the database touched.
        /// </summary>
        private void UpdateProject( UpdateProjectMessage aMessage )
        {
            Project lNewProjectInfo = aMessage.Project;

            // only server admins or licensed users may create or update  projects
            if ( !( Session.User.IsServerAdmin() || Session.User.HasWriteLicense() ) )
            {
                throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "not licensed for update" );
            }

            // get the project to update
            Project lCurrentProjectInfo = Aws.Database.FindRowByPrimaryKey<Project>( lNewProjectInfo.Guid );
            if ( lCurrentProjectInfo == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.DataInconsistent, "project not found" );
            }

            if ( !lCurrentProjectInfo.Active )
            {
                if ( !Session.User.IsServerAdmin() )
                {
                    throw new AbortProcessingException( RpcStatusCodes.AccessDenied, "Only server admin is allowed to update deactivated projects" );
                }
            }

            // False means the envelope already carries the status, so the method returns with no
            // payload and no broadcast.
            if ( !CheckUpdateMode( lNewProjectInfo, aMessage.Mode ) )
            {
                return;
            }

            // The client's row, the stored row and the mode all go to the database layer, which
            // decides what is written.
            Aws.Database.UpdateProject( lNewProjectInfo, lCurrentProjectInfo, aMessage.Mode );

            Aws.Database.LogEvent( ServerEventType.ProjectUpdated, Session.User, lNewProjectInfo, string.Format( "Properties of project '{0}' were updated. New name: '{1}", lCurrentProjectInfo.ToString(), lNewProjectInfo.ToString() ) );

            // the updated projects data added to the payload..
            lNewProjectInfo = Aws.Database.GetProjects( true, lNewProjectInfo.Guid )[ 0 ];
            Aws.SetCalculatedProjectProperties( Session, lNewProjectInfo );
            mPayload.ContentFrags.Add( lNewProjectInfo );

            // broadcast project changes..
            ProjectUpdatedEventMessage lMessage = new ProjectUpdatedEventMessage( Aws ) { Project = lNewProjectInfo };
            // Project members other than the caller get the full updated project; the
            // ProjectsChanged call below then sends a wider notice keyed by the Guid.
            Aws.BroadcastToAllProjectMembersButMe( Context, lNewProjectInfo.Guid, lMessage );


            // inform all other users about projects change..
            Aws.ProjectsChanged( Context, lNewProjectInfo.Guid );
        }

        /// <summary>
        /// The lock serializes the open-project and lock-count checks and the database write
        /// against every other holder of Aws.ExclusiveLock. Results go out through mPayload and
        /// mEnvelope, so the method returns null.
        /// </summary>
        protected override Elravo.Comm.Message.MessageBase DoWork()
        {
            UpdateProjectMessage lMessage = Context.CommandMessage as UpdateProjectMessage;
            if ( lMessage == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.MandatoryParameterMissing );
            }

            // must be logged in
            if ( Session.User == null )
            {
                throw new AbortProcessingException( RpcStatusCodes.InvalidState, "not logged in" );
            }

            // lock the global project mutex
            lock ( Aws.ExclusiveLock )
            {
                if ( lMessage.CreateNew )
                {
                    CreateProject( lMessage );
                }
                else
                {
                    UpdateProject( lMessage );
                }
            }

            return null;
        }
    }
}
