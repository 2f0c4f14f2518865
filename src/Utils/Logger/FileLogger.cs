/*
 * Sends Logger's formatted lines to a file through a UTF-8 writer without BOM that flushes after
 * every line.
 */
using System;
using System.IO;
using System.Text;

namespace Elravo.Utils.Logger
{
    /// <summary>
    /// A logger that appends its lines to a file (flushed after every line).
    /// </summary>
    public class FileLogger : Logger
    {
        private StreamWriter mWriter;

        public FileLogger(string aPath)
            : this(aPath, true)
        {
        }

        public FileLogger(string aPath, bool aAppend)
        {
            try
            {
                var lFullPath = Path.GetFullPath(aPath);
                var lFolder = Path.GetDirectoryName(lFullPath);
                // Creates the target folder when it is missing.
                if (!string.IsNullOrEmpty(lFolder))
                {
                    Directory.CreateDirectory(lFolder);
                }

                // The sharing flags let other processes read, write or delete the file while this
                // logger holds it open.
                var lStream = new FileStream(lFullPath, aAppend ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                mWriter = new StreamWriter(lStream, new UTF8Encoding(false));
                mWriter.AutoFlush = true;
            }
            catch (Exception e)
            {
                // On any failure the logger stays usable but drops every line, and the only trace
                // is this message on standard error.
                Console.Error.WriteLine("Failed to open log file '{0}': {1}", aPath, e.Message);
                mWriter = null;
            }
        }

        protected override void Write(string aLine)
        {
            // Works from a local copy, so a concurrent Dispose that nulls the field cannot cause a
            // null dereference here. A writer disposed in between throws ObjectDisposedException,
            // which Logger.Log swallows.
            var lWriter = mWriter;
            if (lWriter != null)
            {
                lWriter.WriteLine(aLine);
            }
        }

        public override void Dispose()
        {
            var lWriter = mWriter;
            // Clearing the field first makes later Write calls see null and skip.
            mWriter = null;
            if (lWriter != null)
            {
                lWriter.Dispose();
            }

            base.Dispose();
        }
    }
}
