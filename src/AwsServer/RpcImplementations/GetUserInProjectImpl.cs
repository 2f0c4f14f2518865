/*
 * Lists the primary rights of a project for the caller. A server admin may ask about any project;
 * anyone else needs an open project equal to the requested one and an Admin right level in the
 * session. The rights are read from the database, the entry for the server admin account is
 * removed, and the rest are returned as an ItemList named "PrimaryRights".
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System.Collections.Generic;

    internal class GetUserInProjectImpl : ServerRpcImplementation
    {
        public GetUserInProjectImpl(RequestContext aContext) : base(aContext) { }

        public GetUserInProjectImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            var session = Context.Session as AwsServerSession;
            GetUserInProjectMessage request = Context.Message as GetUserInProjectMessage;
            if (request == null)
                throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            if (!session.IsAuthenticated) throw new AbortProcessingException(RpcStatusCodes.InvalidState);

            if (!Session.User.IsServerAdmin())
            {
                // With no open project the code is InvalidState; a right level that is too low, or
                // a different project, gives AccessDenied.
                if (session.CurrentProject == null) throw new AbortProcessingException(RpcStatusCodes.InvalidState);
                if (session.RightLevel < RightLevel.Admin) throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                if (session.CurrentProject.Guid != request.GuidRef) throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
            }

            List<PrimaryRight> projRights = Aws.Database.FindPrimaryRightsForProject(request.GuidRef);
            // RemoveAll drops every entry that belongs to the server admin account.
            projRights.RemoveAll((x) => x.IdUser == User.ServerAdminGuid);

            mPayload.ContentFrags.Add(new ItemList<PrimaryRight>(projRights, "PrimaryRights"));

            return null;
        }
    }
}
