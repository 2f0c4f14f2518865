/*
 * Formats log lines and decides which levels pass; the virtual Write lets subclasses choose where
 * the text goes. Every public level method funnels into Log, which checks the enabled letters,
 * builds the line with a local timestamp, the level letter, the optional name and the formatted
 * text, and then calls Write under a per-instance lock so lines from different threads never
 * interleave.
 */
using System;
using System.Globalization;
using System.Text;

namespace Elravo.Utils.Logger
{
    /// <summary>
    /// Writes log lines "yyyy-MM-dd HH:mm:ss.fff [L] text" (L = E, W, A, I or T) to the console.
    /// Derived classes redirect the output by overriding <see cref="Write"/>.
    /// </summary>
    public class Logger : ILogger, IDisposable
    {
        private const string cAllLevels = "FEWAIT";

        private readonly object mLock = new object();
        private readonly string mName;
        /// <summary>
        /// Volatile so a SetLogLevel on one thread takes effect for Log on others; all letters are
        /// enabled by default.
        /// </summary>
        private volatile string mLevels = cAllLevels;

        public Logger()
        {
        }

        internal Logger(string aName)
        {
            mName = aName;
        }

        public bool FlushAlways { get; set; }

        /// <summary>
        /// Enables exactly the levels whose letters are given (e.g. "FEWAI": all but Trace).
        /// </summary>
        public void SetLogLevel(string aLevels)
        {
            // Null disables every level. Letters are upper-cased, so "ewi" enables E, W and I.
            mLevels = (aLevels ?? string.Empty).ToUpperInvariant();
        }

        public void Info(string aFormat, params object[] aArgs)
        {
            Log('I', aFormat, aArgs, null);
        }

        public void Warning(string aFormat, params object[] aArgs)
        {
            Log('W', aFormat, aArgs, null);
        }

        public void Error(string aFormat, params object[] aArgs)
        {
            Log('E', aFormat, aArgs, null);
        }

        public void Trace(string aFormat, params object[] aArgs)
        {
            Log('T', aFormat, aArgs, null);
        }

        public void Attention(string aFormat, params object[] aArgs)
        {
            Log('A', aFormat, aArgs, null);
        }

        public void DumpException(Exception aException, string aFormat, params object[] aArgs)
        {
            Log('E', aFormat, aArgs, aException);
        }

        protected virtual void Write(string aLine)
        {
            Console.Out.WriteLine(aLine);
            if (FlushAlways)
            {
                Console.Out.Flush();
            }
        }

        public virtual void Dispose()
        {
        }

        private void Log(char aLevel, string aFormat, object[] aArgs, Exception aException)
        {
            // A char lookup in the letter string, so the order of the letters does not matter.
            if (mLevels.IndexOf(aLevel) < 0)
            {
                return;
            }

            var lBuilder = new StringBuilder();
            lBuilder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            lBuilder.Append(" [").Append(aLevel).Append("] ");
            if (!string.IsNullOrEmpty(mName))
            {
                // Only loggers created with a name add this bracketed tag.
                lBuilder.Append('[').Append(mName).Append("] ");
            }

            lBuilder.Append(FormatText(aFormat, aArgs));
            if (aException != null)
            {
                lBuilder.Append(Environment.NewLine).Append(aException.ToString());
            }

            // The lock also serializes calls into a subclass's Write.
            lock (mLock)
            {
                try
                {
                    Write(lBuilder.ToString());
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static string FormatText(string aFormat, object[] aArgs)
        {
            if (aFormat == null)
            {
                return string.Empty;
            }

            // Without arguments the text is returned untouched, so braces in it need no escaping.
            if (aArgs == null || aArgs.Length == 0)
            {
                return aFormat;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, aFormat, aArgs);
            }
            catch (FormatException)
            {
                // A bad format still logs. For example, Info("{1}", "a") gives "{1} [a]".
                return aFormat + " [" + string.Join(", ", aArgs) + "]";
            }
        }
    }
}
