using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Elravo.Server.Shared.Messages;
using Elravo.ServiceApi;
using Elravo.Utils;
using Elravo.Utils.Qml;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
  public class MaintenanceMonitor : SchedulerJob
  {
    public ServerAwsProcessor Aws { get; private set; }
    private readonly object mLock = new object();

    private readonly List<string> mSearchPaths;
    private readonly string mFilename;
    private string mLastHash;
    private string mCurrentMessage;
    
    public MaintenanceMonitor(ServerAwsProcessor aAws)
    {
      Aws = aAws;
      mFilename = CommandLineParams.GetSwitchValue("mm.filename", "MaintenanceMessage.xml");
      var intervalText = CommandLineParams.GetSwitchValue("mm.interval", "10");
      int intervalMinutes;
      if (!Int32.TryParse(intervalText, NumberStyles.Integer, CultureInfo.InvariantCulture, out intervalMinutes))
      {
        intervalMinutes = 10;
      }
      //limit to 1 minute - 5 hours
      Intervall = Math.Max(1, Math.Min(intervalMinutes, 300)) * 60;    

      var searchPath = CommandLineParams.GetSwitchValue("mm.searchpaths", Aws.Database.DataBasePath);
      var split = searchPath.SplitAndTrim("" + Path.PathSeparator, TrimmingType.Overall, CleanupType.Duplicates);
      mSearchPaths = new List<string>();
      
      foreach (var x in split)
      {
        try
        {
          var info = new DirectoryInfo(x);
          // Paths that DirectoryInfo rejects are dropped silently, so one bad entry doesn't
          // disable the monitor.
          mSearchPaths.Add(info.FullName.CleanPath());
        }
        catch
        {
        }
      }
    }

    protected override void DoWork()
    {
      bool found = false;
      string hash = null;
      QmlDocument msg = null;
      string current_path = null;
      foreach (var x in mSearchPaths)
      {
        // Plain concatenation: a search path must end in a separator to produce a valid file path.
        current_path = x + mFilename;
        if (File.Exists(current_path))
        {
          try
          {
            var txt = FileUtils.LoadTextFile(current_path);
            //only digest the already readable content
            hash = Utils.StaticUtils.CryptoUtils.GetHashAsString(Utils.StaticUtils.HashType.Default, txt);

            msg = QmlDocument.CreateFromString(txt);
            found = true;
            // The first path holding a readable, parsable file wins. A file that fails to parse is
            // logged and the next path is tried.
            break;
          }
          catch (Exception e)
          {
            Aws.Logger.DumpException(e, "Failed to process MaintenanceMessage '{0}'", current_path);
          }
        }
      }

      lock (mLock)
      {
        if (found)
        {
          if (msg != null && hash != mLastHash)
          {
            msg.RootNode.Attributes["Hash"] = hash;
            mCurrentMessage = msg.RootNode.ToString(new QmlWriteSettings { IndentionMode = IndentionMode.None, SkipComments = true });
            mLastHash = hash;
            BroadcastMessage();
            Aws.Logger.Info("Broadcasting new MaintenanceMessage from '{0}' to all clients", current_path);
          }
        }
        else if (mCurrentMessage != null)
        {
          mCurrentMessage = null;
          mLastHash = null;

          BroadcastMessage();
          Aws.Logger.Info("Broadcasting removed MaintenanceMessage to all clients");
        }
      }    
    }

    private void BroadcastMessage()
    {
      var msg = new MaintenanceInfoMessage(Aws) { Message = mCurrentMessage };
      Aws.BroadcastToAll(null, msg, false);
    }

    public void SendConnectMessage(int aTarget)
    {
      // Taken under the same lock as DoWork, so a connecting client never gets a half-updated
      // message.
      lock (mLock)
      {
        if (mCurrentMessage == null)
        {
          return;
        }
        var msg = new MaintenanceInfoMessage(Aws) { Message = mCurrentMessage };    
        Aws.MessageSender.PostMessage(msg, aTarget);
      }
    }

    public void Start()
    {
      Scheduler.RegisterJob(this);
    }
    
    public void Stop()
    {
      Scheduler.UnregisterJob(this);
    }
  }
}
