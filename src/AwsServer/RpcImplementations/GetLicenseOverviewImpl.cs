/*
 * Returns license overview data to an authenticated server admin. A LicenseOverview built from the
 * request context supplies two payload fragments, first the CAL information and then the component
 * information, and no reply message is built.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Processors;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Qml;
    using Elravo.Server.Shared.Rows;
    using Elravo.Tools.Licensing;

    public class GetLicenseOverviewImpl : ServerRpcImplementation
    {
        public GetLicenseOverviewImpl(RequestContext aContext) : base(aContext) { }
        public GetLicenseOverviewImpl(RpcImplementation aOther) : base(aOther) { }

        protected override MessageBase DoWork()
        {
            if (!Session.IsAuthenticated) throw new AbortProcessingException(RpcStatusCodes.InvalidState);
            // A caller who is not a server admin gets InvalidState, the same code as an
            // unauthenticated caller, not AccessDenied.
            if (!Session.User.IsServerAdmin()) throw new AbortProcessingException(RpcStatusCodes.InvalidState);

            LicenseOverview ovw = new LicenseOverview(this.Context);
            mPayload.ContentFrags.Add(ovw.CreateCalInfo());
            mPayload.ContentFrags.Add(ovw.CreateCompInfo());
            return null;
        }
    }
}
