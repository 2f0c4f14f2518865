/*
 * Base for admin RPCs that act on one user account. DoWork requires an authenticated server admin,
 * a GuidReferenceMessage naming the user and an existing user. It then gathers the sessions logged
 * in as that user and passes the user and the sessions to the subclass's DoSubWork, whose result
 * it returns.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using System;
    using System.Collections.Generic;

    public abstract class UserChangeBaseImpl : ServerRpcImplementation
    {
        protected abstract MessageBase DoSubWork(Elravo.Server.Shared.Rows.User aUser, List<AwsServerSession> aUserSessions);

        public UserChangeBaseImpl(RequestContext aContext) : base(aContext) { }

        public UserChangeBaseImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            if (!Session.IsAuthenticated) throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            if (!Session.User.IsServerAdmin()) throw new AbortProcessingException(RpcStatusCodes.AccessDenied);

            GuidReferenceMessage request = Context.Message as GuidReferenceMessage;
            if (request == null) throw new AbortProcessingException(RpcStatusCodes.MandatoryParameterMissing);

            var usrId = request.GuidRef;
            User user = Aws.Database.FindUser(usrId);
            if (user == null) throw new AbortProcessingException(RpcStatusCodes.UserNotFound);

            // The filter skips sessions that have no user and keeps those whose user Guid equals
            // the requested one; subclasses check the result for null and for no entries.
            var userSessions = Aws.GetFilteredSessionList(
                    (s, o) => s.User != null && s.User.Guid == usrId,
                    null,
                    Session,
                    true
                );

            return DoSubWork(user, userSessions);
        }
    }
}
