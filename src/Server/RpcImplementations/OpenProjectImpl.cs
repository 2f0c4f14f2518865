/*
 * Handles a request to open a project for the calling session. It checks the message, license,
 * project, active flag and the user's primary right. It then turns away disabled projects,
 * projects this user already has open elsewhere, and shared requests for a project held
 * exclusively. An exclusive open also needs administrator rights and no remaining locks or working
 * users before the project is marked as held by this user and machine. On success the payload
 * carries the project, its cleaned lock list and metadata, any previous project is closed, the
 * open is logged and the session's current project is switched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.Comm.Message;
using Elravo.Server.Server;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;
using Elravo.Comm.Rpc;

namespace Elravo.Server.Server.RpcImplementations
{
    /// <summary>
    /// Both constructors only forward to the base, so the handler can be built from a request
    /// context or from another implementation.
    /// </summary>
    public class OpenProjectImpl : ServerRpcImplementation
    {
        public OpenProjectImpl(RpcImplementation aOther) : base(aOther) { }
        public OpenProjectImpl(RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            // Everything runs under Aws.ExclusiveLock, so the open and lock checks and the later
            // writes to project and session cannot interleave with another request that takes the
            // same lock.
            lock(Aws.ExclusiveLock)
            {
                OpenProjectMessage lMessage = Context.CommandMessage as OpenProjectMessage;
                if (lMessage == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing, "Wrong message");
                // Optional "bpo" property, default false; when true, a shared open is allowed even
                // without partition info (see the check below).
                bool lIgnoreBpo = lMessage.Properties["bpo", false];
    
                QuickValidateLicense(false);
    
                Project lProject = Aws.Database.GetProjects(true, lMessage.ProjectGuid).FirstOrDefault();
                if (lProject == null) throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
                if (lProject.Active == false) throw new AbortProcessingException(RpcStatusCodes.ProjectDeactivated);
                PrimaryRight lRight = Aws.Database.FindPrimaryRight(Session.User, lProject);
                // A missing right record is treated the same as NoAccess.
                if (lRight == null || lRight.RightLevel == RightLevel.NoAccess) throw new AbortProcessingException(RpcStatusCodes.AccessDenied, "No right on project");
    
                // A disabled project is reported through the envelope status and a Reason tag
                // rather than an exception, and no payload is built.
                if(Aws.IsProjectDisabled(lProject.Guid) == true)
                {
                    mEnvelope.StatusCode = RpcStatusCodes.ProjectUnavailable;
                    mEnvelope.ErrorTags["Reason"] = "rc_tcp";
                    return null;
                }
              
                AwsServerSession lOtherSession = Aws.IsProjectAlreadyOpen(Session.User, lProject, Session);
                if (lOtherSession != null) throw new AbortProcessingException(RpcStatusCodes.ProjectAlreadyOpen); 

                Aws.SetCalculatedProjectProperties(Session, lProject); 
                                         
                // A project held exclusively can only be entered by a request that also asks for
                // exclusive mode; a shared request gets the holder's name and machine back in the
                // error tags.
                if(lProject.ExclusivelyLocked && lMessage.OpenExclusive == false)
                {
                    mEnvelope.StatusCode = RpcStatusCodes.ProjectAlreadyOpenedExclusive;
                    mEnvelope.ErrorTags["Reason"] = "rc_aoe";
                    mEnvelope.ErrorTags["User"] = lProject.LockerName;
                    mEnvelope.ErrorTags["Machine"] = lProject.ExclusiveLockedAt;
                    return null;
                }
                
            
                int lNumberOfUsers = lProject.UsersCurrentlyWorking;
                bool lPartInfoAvailable;
                // The out flag tells whether partition info exists; the lock list feeds both the
                // exclusive check and the payload.
                List<Lock> lLocks = GetCleanedProjectLocks(lProject, out lPartInfoAvailable);
                
                // Example: no partition info, OpenExclusive false and bpo false gives
                // NeedExclusiveModeToCleanup, so the client has to retry in exclusive mode.
                if(lPartInfoAvailable == false && lMessage.OpenExclusive == false && lIgnoreBpo == false)
                {
                    throw new AbortProcessingException(RpcStatusCodes.NeedExclusiveModeToCleanup, "no partinfo found");
                }          
              
                if(lMessage.OpenExclusive == true)
                {
                    if(lRight.RightLevel != RightLevel.Administrator)
                    {
                        throw new AbortProcessingException(RpcStatusCodes.AccessDenied, "not admin");
                    }
                    if(lProject.ExclusivelyLocked == true)
                    {
                        // A project that is already exclusive can only be reopened exclusively by
                        // the same user from the same machine.
                        if(lProject.ExclusiveLockedAt.Equals(Session.MachineName) == false || lProject.IdLocker != Session.User.Guid)
                        {
                            mEnvelope.StatusCode = RpcStatusCodes.CantOpenExclusive;
                            mEnvelope.ErrorTags["Reason"] = "rc_aoe";
                            mEnvelope.ErrorTags["User"] = lProject.LockerName;
                            mEnvelope.ErrorTags["Machine"] = lProject.ExclusiveLockedAt;
                            return null;
                        }                    
                    }
                    if(lLocks.Count == 0 && lNumberOfUsers > 0)
                    {
                        // no locks but users reported: most likely ghost users; notify all
                        // project members and reset the number of users
                        ClientNotifyEventMessage lRefreshMessage = new ClientNotifyEventMessage(Aws){
                            EventType = ClientNotificationEventType.Refresh
                        };
                        Aws.BroadcastToAllProjectMembers(Context, lProject.Guid, lRefreshMessage, true); // next line will fail otherwise.
                        // Zeroing the local count lets the check below pass when no locks remain.
                        lNumberOfUsers = 0;                           
                    }
                    
                    // Any lock or working user blocks the exclusive open; for example, 2 locks and
                    // 0 users returns CantOpenExclusive with #Locks "2" and #Users "0".
                    if(lLocks.Count > 0 || lNumberOfUsers > 0)
                    {
                        mEnvelope.StatusCode = RpcStatusCodes.CantOpenExclusive;
                        mEnvelope.ErrorTags["Reason"] = "rc_lou";
                        mEnvelope.ErrorTags["#Locks"] = "" + lLocks.Count;                    
                        mEnvelope.ErrorTags["#Users"] = "" + lNumberOfUsers;
                        return null;
                    }
                }
                
                // The caller's right level is stored on the returned project, where later handlers
                // read it for their admin checks.
                lProject.RightLevel = lRight.RightLevel;
        
                if(lMessage.OpenExclusive == true)
                {
                    // Records this user and machine as holder, the same fields the holder check
                    // above compares.
                    lProject.IdLocker = Session.User.Guid;
                    lProject.ExclusiveLockedAt = Session.MachineName;
                    lProject.ExclusivelyLocked = true;
                    lProject.LockerName = Session.User.DisplayName;
                    Aws.EnterExclusiveMode(Context, lProject);
                }
 
                // Payload order is project, then the lock list named "Locks", then the metadata.
                mPayload.ContentFrags.Add(lProject);
                mPayload.ContentFrags.Add(new ItemList<Lock>(lLocks, "Locks"));
                long lMaxId = Aws.Database.GetMaxIdForClient(Session.ClientId);
                // MaxId is always sent; PartInfo bytes are added only when partition info was
                // found.
                AwsPropertyDictionary lMetaInfo = new AwsPropertyDictionary { new PropertyValue("MaxId", lMaxId)};
                if (lPartInfoAvailable == true)
                {
                    AwsPartitionInfo lPartInfo = Aws.GetPartitioningInfo(lProject.Guid);
                    lMetaInfo.Add(new PropertyValue("PartInfo", lPartInfo.ToBytes()));
                }
                mPayload.ContentFrags.Add(lMetaInfo);

                // A CloseProjectImpl built from this implementation closes the previously open
                // project before CurrentProject is overwritten.
                if (Session.CurrentProject != null) new CloseProjectImpl(this).IncludePayload();
    
                Aws.Database.LogEvent(ServerEventType.Login,
                                      Session.User, lProject, 
                                      string.Format("User '{0}' just opened project '{1}'.", Session.User, lProject), 
                                      null);
                    
                Session.CurrentProject = lProject;
           
                Aws.ProjectsChanged(Context, lProject.Guid);
                // The result travels in mPayload and the envelope, so the method returns null.
                return null;
            }
        }
    }
}
