using System;
using System.Collections.Generic;
using System.Xml;
using Elravo.Comm.Rpc;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;

namespace Elravo.Server.Server
{
  public abstract class ServerRpcImplementation : RpcImplementation
  {
    private readonly ServerAwsProcessor mAws;
    private readonly AwsServerSession mSession;

    public ServerAwsProcessor Aws
    {
      get { return mAws; }
    }
    public AwsServerSession Session
    {
      get { return mSession; }
    }


    protected ServerRpcImplementation(RpcImplementation aOther) : base(aOther)
    {
      // The cast uses 'as', so Aws and Session are null when the context holds another processor
      // or session type.
      mAws = aOther.Context.Processor as ServerAwsProcessor;
      mSession = aOther.Context.Session as AwsServerSession;
    }

    protected ServerRpcImplementation(RequestContext aContext) : base(aContext)
    {
      mAws = mContext.Processor as ServerAwsProcessor;
      mSession = mContext.Session as AwsServerSession;
    }

    protected void QuickValidateLicense(bool aApiLicenseRequired)
    {
      // The checks run in a fixed order: missing license, then expired product license, then the
      // API license only when the caller requires it.
      var lic = Aws.LicenseManifest;
      if (lic == null)
      {
        throw new AbortProcessingException(RpcStatusCodes.NoLicense);
      }

      if (lic.ProductLicense.IsExpired)
      {
        throw new AbortProcessingException(RpcStatusCodes.LicenseExpired);
      }
    
      if (aApiLicenseRequired && !lic.HasLicense(LicenseGlobals.ElravoApi))
      {
        throw new AbortProcessingException(RpcStatusCodes.NoApiLicense);
      }
    }

    ///<summary>
    /// If the startup param "settings" was specified a settings file is loaded and added aCommand.
    ///</summary>
    protected void AddClientSettings()
    {
      var xml_filename = CommandLineParams.GetSwitchValue("settings");
      
      //if the settings file should come from AWS' server.ini
      if (String.IsNullOrEmpty(xml_filename))
      {
        // Without the "settings" switch, the ClientSettings.xml next to the application is used.
        xml_filename = ApplicationManifest.Instance.BasePath + "ClientSettings.xml";
      }

      //this step is now completely optional
      //so, if the returnd path is not an empty string we assume that it is a valid file path
      if (!String.IsNullOrEmpty(xml_filename))
      {
        try
        {
          var xmlSettings = new XmlReaderSettings
                            {
                              IgnoreProcessingInstructions = true,
                              IgnoreWhitespace = true,
                              IgnoreComments = true
                            };

          //not reading it as file node, to be able to set settings
          var doc = QmlDocument.CreateFromFile(xml_filename, xmlSettings);
          // Only a ClientSettings root is accepted; any other document is rejected and logged.
          if (doc.RootNode.TagName != "ClientSettings")
          {
            throw new Exception(String.Format("Invalid root element '{0}' found, 'ClientSettings' expected ",
                                              doc.RootNode.TagName));
          }

          mPayload.ContentFrags.Add(doc.RootNode);
        }
        catch (Exception exp)
        {
          ApplicationManifest.GetLogger().DumpException(exp, "Failed to read settings xml from: {0}", xml_filename);
        }
      }
    }

    /// <summary>
    /// Returns project locks from the in memory lock collection.
    /// If up to date partitioning info is available locks for the present project are filtered.
    /// This is a plain method that only filters superficial locks and updates aProject if necessary. 
    /// Since it does only what is obvious to do, any calling method has to be competent enough to address additional consequential poblems.
    /// </summary>
    /// <param name="aProject"></param>
    /// <param name="aPartInfoAvailable"></param>
    /// <returns><see cref="Lock"/> list of locks from DB, filtered and up to date. They are clones from the indtances contained in the lock manager.</returns>
    protected List<Lock> GetCleanedProjectLocks(Project aProject, out bool aPartInfoAvailable)
    {
      aPartInfoAvailable = false;
      var curLocks = Aws.LockManager.GetLocks(aProject.Guid);

      var pinfo = Aws.GetPartitioningInfo(aProject.Guid);
      //Update process of the server can only continue if partition info is available
      if (pinfo == null)
      {
        // On a cache miss, the partition info is read from the project's blob. Only valid info is
        // cached; invalid info is treated as absent.
        var dbBlob = Aws.Database.FindRowByPrimaryKey<Blob>(aProject.Guid);
        if (dbBlob != null)
        {
          pinfo = new AwsPartitionInfo(dbBlob.BlobData);
          if (pinfo.Valid)
          {
            Aws.SetPartitioningInfo(aProject.Guid, pinfo);
          }
          else
          {
            pinfo = null;
          }
        }
      }

      //Update process of the server can only continue if partition info is available
      if (pinfo == null)
      {
        // Without partition info the locks are returned unfiltered, and aPartInfoAvailable stays
        // false.
        return curLocks;
      }

      aPartInfoAvailable = true;

      //Ensure the client that it's not using outdated locks
      if (!pinfo.GetPartitionHash().Equals(aProject.PartitionHash, StringComparison.InvariantCultureIgnoreCase))
      {
        Aws.Logger.Warning("Inconsistent Partition-hash for project and partition info for project guid: '{0}' ({1})", aProject.Guid, aProject);
        // Really another wrong reindex may happen because client may think it's save to use modified locks

        //For now the hash verification is removed because of problems in the server manager
        //that occur when there was no previous hash available in an intra-server session
      }

      // The loop runs backwards so that removing an entry doesn't shift the ones still to be
      // checked. Locks on partitions that no longer exist are removed from the result and also
      // unlocked in the manager and the database.
      for (int i = curLocks.Count - 1; i >= 0; i--)
      {
        var m = curLocks[i];
        if (!pinfo.HasPartition(m.Partition))
        {
          curLocks.Remove(m);
          Aws.LockManager.UnlockPartition(aProject.Guid, m);
        }
      }
      return curLocks;
    }
  }
}
