/*
 * Declares AddProjectImpl with only a parameterless constructor; it has no base class, fields or
 * request handling.
 */
namespace Elravo.Server.Server.RpcImplementations
{
    using Elravo.Comm.Message;
    using Elravo.Comm.Rpc;
    using Elravo.Server.Server;
    using Elravo.Server.Shared;
    using Elravo.Server.Shared.Messages;
    using Elravo.Server.Shared.Rows;
    using Elravo.Comm.Processors;
    using Elravo.Tools.Licensing;

    public class AddProjectImpl
    {
        public AddProjectImpl()
        {
        }
    }
}
