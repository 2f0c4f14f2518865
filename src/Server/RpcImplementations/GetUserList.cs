/*
 * Returns the user list, without server admins, to an authenticated session. With a project open,
 * the caller needs at least ReadOnly rights and sees only that project's members. With none open,
 * only a server admin may ask, and the reply also carries CAL and component license info. Users
 * with a live session are flagged IsOnline.
 */
using System;
using Elravo.Comm;
using Elravo.Comm.Rpc;
using Elravo.Comm.Message;
using Elravo.Comm.Processors;

using Elravo.Server.Server.Database;
using Elravo.Server.Shared;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;

using Elravo.Tools.Licensing;

using System.Collections.Generic;
using System.Linq;

namespace Elravo.Server.Server.RpcImplementations
{
    public class GetUserListImpl : ServerRpcImplementation
    {
        #region Constructors ==========================================================================================

        public GetUserListImpl(RequestContext aContext)
            : base (aContext)
        {
        }

        public GetUserListImpl(RpcImplementation aOther)
            : base(aOther)
        {
        }

        #endregion

        protected override MessageBase DoWork()
        {
            // PreCondition
            AwsServerSession lTargetSession = Context.Session as AwsServerSession;
            if (!lTargetSession.IsAuthenticated)
            {
                throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            }
            if (lTargetSession.CurrentProject != null)
            {
                // OpenProject
                if (lTargetSession.RightLevel < RightLevel.ReadOnly)
                {
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                }
            }
            else
            {
                // User/Server Management
                if (!Session.User.IsServerAdmin())
                {
                    throw new AbortProcessingException(RpcStatusCodes.AccessDenied);
                }
            }

            // Main
            GenerateUserList(lTargetSession);

            return null;
        }

        /// <summary>
        /// Builds the list from the whole user table and narrows it through a Guid map. It then
        /// keeps the lUsers entries whose Guid is still in the map, so the output follows the
        /// database order.
        /// </summary>
        private void GenerateUserList(AwsServerSession aSession)
        {
            List<User> lUsers = Aws.Database.GetUserList();
            lUsers.RemoveAll(u => u.IsServerAdmin());

            Dictionary<Guid, User> lUserMap = Aws.Database.ListToMap(lUsers);

            if (aSession.CurrentProject != null)
            {
                // Members are the users holding a primary right on the current project; everyone
                // else is removed from the map below.
                HashSet<Guid> lProjectMembers = new HashSet<Guid>(
                    Aws.Database.FindPrimaryRightsForProject(aSession.CurrentProject).Select(r => r.IdUser));

                // The keys are copied first because removing entries from the dictionary while
                // enumerating its own Keys would throw.
                List<Guid> lUserKeys = new List<Guid>(lUserMap.Keys);
                foreach (Guid lKey in lUserKeys)
                {
                    if (!lProjectMembers.Contains(lKey))
                    {
                        lUserMap.Remove(lKey);
                    }
                }
            }

            List<AwsServerSession> lSessions = Aws.GetSessions(true);
            foreach (AwsServerSession lSession in lSessions)
            {
                User lUser = null;
                // Sessions without a user, or whose user was filtered out above, leave no mark;
                // IsOnline is set on the map's User object.
                if (lSession.User != null && lUserMap.TryGetValue(lSession.User.Guid, out lUser))
                {
                    lUser.IsOnline = true;
                }
            }

            mPayload.ContentFrags.Add(new ItemList<User>(lUsers.FindAll(u => lUserMap.ContainsKey(u.Guid)), "Users"));

            // The license summaries are added only for user administration, not when a project is
            // open.
            if (aSession.CurrentProject == null) // user administration
            {
                LicenseOverview lLicenseOverview = new LicenseOverview(mContext);
                mPayload.ContentFrags.Add(lLicenseOverview.CreateCalInfo());
                mPayload.ContentFrags.Add(lLicenseOverview.CreateCompInfo());
            }
        }
    }
}
