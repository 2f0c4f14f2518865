/*
 * Defines the log levels the server writes through, each taking a composite format string and
 * arguments.
 */
using System;

namespace Elravo.Utils
{
    /// <summary>
    /// A logger with the levels the server uses.
    /// </summary>
    public interface ILogger
    {
        void Info(string aFormat, params object[] aArgs);

        void Warning(string aFormat, params object[] aArgs);

        void Error(string aFormat, params object[] aArgs);

        void Trace(string aFormat, params object[] aArgs);

        void Attention(string aFormat, params object[] aArgs);

        /// <summary>
        /// Logs at error level with the exception appended to the message.
        /// </summary>
        void DumpException(Exception aException, string aFormat, params object[] aArgs);
    }
}
