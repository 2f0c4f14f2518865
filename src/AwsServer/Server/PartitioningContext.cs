using Elravo.Server.Server.Database;
using Elravo.Server.Shared;
using Elravo.Utils.StaticUtils;

namespace Elravo.Server.Server
{
  public class PartitioningContext
  {
    private ServerAwsProcessor mAws;
    
    public AwsPartitionInfo PendingPartitionInfo { get; set; }

    /// <summary>
    /// Id of the connection whos user started the partitioning
    /// </summary>
    public int ConnectionId { get; private set; }

    public PartitioningMode CurrentMode { get; set; }

    /// <summary>
    /// that the partitioning will be done for all users should be handled by the client, not by the server.
    /// The idea is to be able to reconnect/crash and continue the partitioning without interfering users.
    /// </summary>
    public bool Active { get; private set; }

    public PartitioningContext(ServerAwsProcessor aProcessor)
    {
      mAws = aProcessor;
      Clear();
    }
    
    public void Clear()
    {
      // -1 means no connection owns a partitioning run.
      ConnectionId = -1;
      CurrentMode = PartitioningMode.Normal;
      Active = false;
      
      PendingPartitionInfo = null;
    }

    /// <summary>
    /// Marks the context active in Setup mode for the connection that started partitioning, until
    /// Clear is called.
    /// </summary>
    public void Start(int aConnectionId)
    {
      ConnectionId = aConnectionId;
      CurrentMode = PartitioningMode.Setup;
      Active = true;
    }
  }
}
