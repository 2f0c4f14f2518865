using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Elravo.Utils.Bootstrapping;
using Elravo.Utils.Logger;

namespace Elravo.Utils.Manifests
{
    /// <summary>
    /// Facts about the running application: its folders, its packages and its logger.
    /// </summary>
    public class ApplicationManifest
    {
        private static readonly Lazy<ApplicationManifest> sInstance =
            new Lazy<ApplicationManifest>(() => new ApplicationManifest(), LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly Dictionary<string, IPackageHandle> mPackages = new Dictionary<string, IPackageHandle>(StringComparer.Ordinal);

        private ApplicationManifest()
        {
        }

        public static ApplicationManifest Instance
        {
            get { return sInstance.Value; }
        }

        public static ILogger GetLogger()
        {
            return NitroLogger.GetLogger("AwsServer");
        }

        public string BasePath
        {
            get { return WithSeparator(AppContext.BaseDirectory); }
        }

        public string LogPath
        {
            get
            {
                var lPath = BasePath + "Logs" + Path.DirectorySeparatorChar;
                try
                {
                    Directory.CreateDirectory(lPath);
                }
                catch (Exception)
                {
                }

                return lPath;
            }
        }

        public string UserProfileFolderPath
        {
            get
            {
                var lSep = Path.DirectorySeparatorChar;
                return WithSeparator(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) + ".elravo" + lSep + "AwsServer" + lSep;
            }
        }

        public ILogger Logger
        {
            get { return GetLogger(); }
        }

        public Dictionary<string, IPackageHandle> Packages
        {
            get { return mPackages; }
        }

        public Assembly EntryAssembly
        {
            get { return Assembly.GetEntryAssembly() ?? typeof(ApplicationManifest).Assembly; }
        }

        public bool IsDevelopment
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        public void FatalExit(string aTitle, string aMessage)
        {
            if (string.IsNullOrEmpty(aTitle))
            {
                GetLogger().Error("Fatal: {0}", aMessage);
            }
            else
            {
                GetLogger().Error("Fatal: {0}: {1}", aTitle, aMessage);
            }

            Environment.Exit(1);
        }

        private static string WithSeparator(string aPath)
        {
            if (string.IsNullOrEmpty(aPath))
            {
                return "." + Path.DirectorySeparatorChar;
            }

            if (aPath[aPath.Length - 1] != Path.DirectorySeparatorChar && aPath[aPath.Length - 1] != Path.AltDirectorySeparatorChar)
            {
                return aPath + Path.DirectorySeparatorChar;
            }

            return aPath;
        }
    }
}
