using System.Collections.Concurrent;

namespace Elravo.Utils.Logger
{
    /// <summary>
    /// Hands out one named console logger per name.
    /// </summary>
    public static class NitroLogger
    {
        private static readonly ConcurrentDictionary<string, Logger> sLoggers = new ConcurrentDictionary<string, Logger>();

        public static Logger GetLogger(string aName)
        {
            return sLoggers.GetOrAdd(aName ?? string.Empty, lName => new Logger(lName));
        }
    }
}
