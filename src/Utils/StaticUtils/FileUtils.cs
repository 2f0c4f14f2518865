using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Elravo.Utils.StaticUtils
{
    public static class FileUtils
    {
        /// <summary>
        /// Reads a text file as UTF-8 (a byte order mark selects another encoding); null when it can't be read.
        /// </summary>
        public static string LoadTextFile(string aPath)
        {
            return LoadTextFile(aPath, Encoding.UTF8);
        }

        /// <summary>
        /// Reads a text file with the given encoding (a byte order mark wins); null when it can't be read.
        /// </summary>
        public static string LoadTextFile(string aPath, Encoding aEncoding)
        {
            if (string.IsNullOrEmpty(aPath))
            {
                return null;
            }

            try
            {
                return File.ReadAllText(aPath, aEncoding ?? Encoding.UTF8);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the text as UTF-8 to the file (content first, then path), creating its folder.
        /// </summary>
        public static void SaveTextFile(string aText, string aPath)
        {
            var lFullPath = Path.GetFullPath(aPath);
            var lFolder = Path.GetDirectoryName(lFullPath);
            if (!string.IsNullOrEmpty(lFolder))
            {
                Directory.CreateDirectory(lFolder);
            }

            File.WriteAllText(lFullPath, aText ?? string.Empty, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the full path of a folder, with the platform's separators and always ending with a separator.
        /// </summary>
        public static string CleanPath(this string aPath)
        {
            if (string.IsNullOrWhiteSpace(aPath))
            {
                return null;
            }

            var lSep = Path.DirectorySeparatorChar;
            var lPath = aPath.Trim().Replace('\\', lSep).Replace('/', lSep);
            lPath = Path.GetFullPath(lPath);
            if (lPath[lPath.Length - 1] != lSep)
            {
                lPath += lSep;
            }

            return lPath;
        }

        /// <summary>
        /// Returns the version of an assembly file with the given number of fields, e.g. "1.0.0".
        /// </summary>
        public static string GetVersionString(string aFile, bool aUnused, int aFieldCount)
        {
            Version lVersion = null;
            try
            {
                lVersion = AssemblyName.GetAssemblyName(aFile).Version;
            }
            catch (Exception)
            {
            }

            if (lVersion == null)
            {
                try
                {
                    var lInfo = FileVersionInfo.GetVersionInfo(aFile);
                    lVersion = new Version(lInfo.FileMajorPart, lInfo.FileMinorPart, lInfo.FileBuildPart, lInfo.FilePrivatePart);
                }
                catch (Exception)
                {
                }
            }

            if (lVersion == null)
            {
                lVersion = new Version(0, 0, 0, 0);
            }

            var lFields = new[]
            {
                lVersion.Major,
                lVersion.Minor,
                Math.Max(0, lVersion.Build),
                Math.Max(0, lVersion.Revision)
            };
            int lCount = Math.Max(1, Math.Min(aFieldCount, 4));
            var lBuilder = new StringBuilder();
            for (int i = 0; i < lCount; i++)
            {
                if (i > 0)
                {
                    lBuilder.Append('.');
                }

                lBuilder.Append(lFields[i]);
            }

            return lBuilder.ToString();
        }
    }
}
