/*
 * Returns one project row to an authenticated caller. Ordinary users get only the project they
 * currently have open, with calculated properties filled in, while server admins may fetch any
 * project by GuidRef straight from the database. The row goes into the payload and DoWork returns
 * null.
 */
using Elravo.Comm;
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;

using System.Collections.Generic;

namespace Elravo.Server.Server.RpcImplementations
{
    public class GetProjectInfoImpl : ServerRpcImplementation
    {
        #region Constructors ==========================================================================================

        public GetProjectInfoImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        public GetProjectInfoImpl(RpcImplementation aOther)
            : base (aOther)
        {
        }

        #endregion

        protected override MessageBase DoWork()
        {
            AwsServerSession lTargetSession = Context.Session as AwsServerSession;

            GetProjectInfoMessage lMessage = Context.Message as GetProjectInfoMessage;

            if (!lTargetSession.IsAuthenticated)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }
            if (lMessage == null)
            {
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);
            }

            // For non-admins GuidRef must equal the session's open project: asking for another
            // project's Guid while one is open yields AccessDenied, and having none open yields
            // InvalidState.
            if (!Session.User.IsServerAdmin())
            {
                if (lTargetSession.CurrentProject == null)
                {
                    throw new AbortProcessingException(RpcStatusCodes.InvalidState);
                }
                if (lTargetSession.CurrentProject.Guid != lMessage.GuidRef)
                {
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                }

                // The calculated properties are set on a clone rather than on the session's
                // CurrentProject object.
                Project lProject = lTargetSession.CurrentProject.Clone() as Project;
                Aws.SetCalculatedProjectProperties(this.Session, lProject);

                mPayload.ContentFrags.Add(lProject);
            }
            else // if ServerAdmin
            {
                // The lookup by Guid must give exactly one row: none maps to ProjectNotFound, more
                // than one to DataInconsistent.
                List<Project> lProjectList = Aws.Database.GetProjects(false, lMessage.GuidRef);
                if (lProjectList.Count == 0)
                {
                    throw new AbortProcessingException(RpcStatusCodes.ProjectNotFound);
                }
                else if (lProjectList.Count > 1)
                {
                    throw new AbortProcessingException(RpcStatusCodes.DataInconsistent);
                }

                // actually no need to set the calculated properties here..
                mPayload.ContentFrags.Add(lProjectList[0]);
            }

            return null;
        }

    }
}
