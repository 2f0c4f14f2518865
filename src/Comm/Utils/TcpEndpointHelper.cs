using Elravo.Utils;

namespace Elravo.Comm.Utils
{
    /// <summary>
    /// The default listener: switches -adapter (all adapters when absent) and -port.
    /// </summary>
    public static class TcpEndpointHelper
    {
        public const int DefaultPort = 10700;

        public static string GetAdapterFromCommandLine()
        {
            return CommandLineParams.GetSwitchValue("adapter", "0.0.0.0");
        }

        public static int GetPortFromCommandLine()
        {
            return CommandLineParams.GetSwitchValueInt("port", DefaultPort);
        }
    }
}
