/*
 * Builds the project list for an authenticated session from the message's IncludeImages flag and
 * ProjectId restriction. AddList reads the projects under Aws.ExclusiveLock and fills calculated
 * properties on each. For non-admin callers it also marks projects that are already open elsewhere
 * as unavailable. The whole list is added to the payload as one ItemList named "Projects".
 */
using System;
using System.Collections.Generic;

using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Comm.Message;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;

namespace Elravo.Server.Server.RpcImplementations
{
    public class GetProjectListImpl : ServerRpcImplementation
    {
        #region Constructors ============================================

        public GetProjectListImpl(RequestContext aContext)
            : base(aContext)
        {
        }

        public GetProjectListImpl(RpcImplementation aOther)
            : base(aOther)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// aUser selects whose projects are read for non-admins, while the admin decision comes
        /// from Session.User; aRestrictGuid is passed on to the database query unchanged.
        /// </summary>
        public void AddList(User aUser, bool aIncludeImages, Guid aRestrictGuid)
        {
            List<Project> lProjects;

            // Holding Aws.ExclusiveLock covers both the query and the open-session checks, so they
            // run as one locked step.
            lock (Aws.ExclusiveLock)
            {
                if (!Session.User.IsServerAdmin())
                {
                    lProjects = Aws.Database.GetProjects(aUser, aIncludeImages, aRestrictGuid);

                    // the simplest case is where we are not server admin
                    for (int i = lProjects.Count - 1; i >= 0; i--)
                    {
                        Project lCurProject = lProjects[i];
                        Aws.SetCalculatedProjectProperties(this.Session, lCurProject);

                        {
                            // find out if one of the projects is open
                            AwsServerSession lOpenSession = Aws.IsProjectAlreadyOpen(aUser, lCurProject, this.Session);
                            // A project open in another session is flagged only if it was still
                            // available, so an earlier unavailability and its ReasonCode are kept;
                            // otherwise the reason becomes ProjectAlreadyInUse and the other
                            // session's machine name is added under "Machine".
                            if (lOpenSession != null)
                            {
                                if (lCurProject.IsAvailable)
                                {
                                    lCurProject.IsAvailable = false;
                                    lCurProject.ReasonCode = Project.ReasonCodes.ProjectAlreadyInUse;
                                    lCurProject.CustomInfo.Add("Machine", lOpenSession.MachineName);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Server admins see all projects and get only the calculated properties, with
                    // no open-session check.
                    lProjects = Aws.Database.GetProjects(aIncludeImages, aRestrictGuid);

                    // and in this situation we need to determine both availability and connection information for each of the projects
                    for (int i = lProjects.Count - 1; i >= 0; i--)
                    {
                        Project lCurProject = lProjects[i];
                        Aws.SetCalculatedProjectProperties(this.Session, lCurProject);
                    }
                }
            }

            mPayload.ContentFrags.Add(new ItemList<Project>(lProjects, "Projects"));
        }

        #endregion

        protected override MessageBase DoWork()
        {
            AwsServerSession lTargetSession = Context.Session as AwsServerSession;

            if (!lTargetSession.IsAuthenticated)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }

            GetProjectListMessage lMessage = Context.CommandMessage as GetProjectListMessage;
            if (lMessage == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
            }

            bool lIncludeImages = lMessage.IncludeImages;
            Guid lRestrictGuid = lMessage.ProjectId;

            AddList(lTargetSession.User, lIncludeImages, lRestrictGuid);

            return null;
        }
    }
}
