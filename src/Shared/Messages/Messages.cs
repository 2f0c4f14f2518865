/*
 * Declares the messages exchanged between clients and server, plus the enums they carry. Each
 * class is a plain property bag derived from MessageBase. QmlConverter maps an element's tag to a
 * class name and its attributes and children to property names, so renaming a class, property or
 * enum member changes what goes over the wire. Null values and Guid.Empty are never written, so
 * the receiver sees the defaults of a new instance for them.
 */
using System;
using Elravo.Comm.Message;
using Elravo.Comm.Processors;
using Elravo.Server.Server.Content;
using Elravo.Server.Shared.Rows;
using Elravo.Utils.Data;
using Elravo.Utils.Qml;

namespace Elravo.Server.Shared.Messages
{
    /// <summary>
    /// Logs a user in; PasswordHash (plain accounts) or EncryptedPassword (directory accounts).
    /// </summary>
    public class LoginMessage : MessageBase
    {
        public string UserName { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// Travels as base64 text; left null it is omitted and arrives null.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }
        public string MachineName { get; set; }
        public string MachineToken { get; set; }
        public bool AsApiUser { get; set; }
    }

    public class LogoutMessage : MessageBase
    {
    }

    /// <summary>
    /// Properties: CltVers (the client version), Ext (an advanced client).
    /// </summary>
    public class GetServerInfoMessage : MessageBase
    {
        /// <summary>
        /// Created in the constructor so entries can be added without a null check; it travels as a
        /// child element named Properties whose attributes are the entries.
        /// </summary>
        public PropertyDictionary Properties { get; set; }

        public GetServerInfoMessage()
        {
            Properties = new PropertyDictionary();
        }
    }

    /// <summary>
    /// Properties: bpo (open without partition info).
    /// </summary>
    public class OpenProjectMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public bool OpenExclusive { get; set; }
        /// <summary>
        /// Same shape as on GetServerInfoMessage: a child element named Properties that is rebuilt
        /// into a new dictionary on receipt.
        /// </summary>
        public PropertyDictionary Properties { get; set; }

        public OpenProjectMessage()
        {
            Properties = new PropertyDictionary();
        }
    }

    public class CloseProjectMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public bool LeaveExclusiveMode { get; set; }
        public string PartitionHash { get; set; }
        public int SaveFileVersion { get; set; }
        /// <summary>
        /// A long, written as invariant-culture digits and parsed back with Convert.ChangeType.
        /// </summary>
        public long MaxId { get; set; }
    }

    /// <summary>
    /// Names the user or project an RPC acts on.
    /// </summary>
    public class GuidReferenceMessage : MessageBase
    {
        public Guid GuidRef { get; set; }
    }

    public class GetProjectInfoMessage : MessageBase
    {
        public Guid GuidRef { get; set; }
    }

    public class GetUserInProjectMessage : MessageBase
    {
        public Guid GuidRef { get; set; }
    }

    public class GetProjectListMessage : MessageBase
    {
        public bool IncludeImages { get; set; }
        /// <summary>
        /// Left as Guid.Empty it is not written at all, and the receiver also ends up with
        /// Guid.Empty.
        /// </summary>
        public Guid ProjectId { get; set; }
    }

    public class UpdateProjectMessage : MessageBase
    {
        /// <summary>
        /// A row, so it travels as a child element named Project with its Guid as an attribute; the
        /// calculated members are public read-write properties too and are sent whenever they are
        /// non-null.
        /// </summary>
        public Project Project { get; set; }
        public Guid TemplateProjectGuid { get; set; }
        /// <summary>
        /// Several names share each value; Enum.ToString may write any of them, and parsing back
        /// yields the same number, so compare values, not names.
        /// </summary>
        public ProjectUpdateMode Mode { get; set; }
        public bool CreateNew { get; set; }
    }

    public class UpdateUserMessage : MessageBase
    {
        /// <summary>
        /// Written as a child element named User; the row's IsHidden decides which of its
        /// properties are left out.
        /// </summary>
        public User User { get; set; }
        public bool CreateNew { get; set; }
        public bool NoDowngradeAllowed { get; set; }
    }

    /// <summary>
    /// Sets a user's right on a project; also sent to that user when it changes.
    /// </summary>
    public class UpdateUserInProjectMessage : MessageBase
    {
        public Guid ProjectGuidRef { get; set; }
        public Guid UserGuidRef { get; set; }
        /// <summary>
        /// Several names share the value 4, so a right written as Owner may arrive named Admin;
        /// comparisons still work because only the number counts.
        /// </summary>
        public RightLevel RightLevel { get; set; }

        public UpdateUserInProjectMessage()
        {
        }

        public UpdateUserInProjectMessage(ProcessorBase aSender)
        {
        }
    }

    public class RemoveUserFromProjectMessage : MessageBase
    {
        public Guid ProjectGuidRef { get; set; }
        public Guid UserGuidRef { get; set; }
    }

    public class ChangePasswordMessage : MessageBase
    {
        /// <summary>
        /// A string rather than a Guid, so an empty string is still sent; only null is left out.
        /// </summary>
        public string UserGuid { get; set; }
        public string OldPasswordHash { get; set; }
        public string NewPasswordHash { get; set; }
    }

    public class DebugMessage : MessageBase
    {
        public int InfoCode { get; set; }
    }

    public class SetPartitioningModeMessage : MessageBase
    {
        public Guid ProjectId { get; set; }
        public PartitioningMode Mode { get; set; }
        /// <summary>
        /// Sent as base64; a null array is omitted.
        /// </summary>
        public byte[] PartData { get; set; }
    }

    public class InitiateTerminateAllClaimsMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public bool AllowKick { get; set; }
    }

    /// <summary>
    /// PartitionList: the partition Guids to unlock, separated by ';'.
    /// </summary>
    public class ConcludeTerminateAllClaimsMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public string TransactionToken { get; set; }
        public bool CommitTransaction { get; set; }
        public string PartitionList { get; set; }
    }

    public class CommitPartitionLockMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public Guid PartitionGuid { get; set; }
        public Guid LockGuid { get; set; }
    }

    public class BeginPartitionLockMessage : MessageBase
    {
        public Guid ProjectId { get; set; }
        public Guid PartitionId { get; set; }
        public string PartitionHash { get; set; }
    }

    public class RollbackPartitionLockMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public Guid PartitionGuid { get; set; }
        public Guid LockGuid { get; set; }
    }

    public class UnlockPartitionMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public Guid PartitionGuid { get; set; }
        public Guid LockGuid { get; set; }
        public bool HasChanges { get; set; }
    }

    public class PublishPartitionMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public Guid PartitionGuid { get; set; }
        public bool HasChanges { get; set; }
    }

    public class TerminateClaimMessage : MessageBase
    {
        public Guid ProjectGuid { get; set; }
        public Guid PartitionGuid { get; set; }
        public Guid LockGuid { get; set; }
    }

    public class LicensingActionMessage : MessageBase
    {
        /// <summary>
        /// This is the LicenseAction enum of this namespace (Activate, Update, Deactivate), not
        /// ActionLogInfo.LicenseAction.
        /// </summary>
        public LicenseAction Action { get; set; }
        public string LicenseKey { get; set; }
    }

    public class RequestBlobMessage : MessageBase
    {
        public Guid Guid { get; set; }
        public string FingerPrint { get; set; }
    }

    /// <summary>
    /// A notification between clients and server.
    /// </summary>
    public class ClientNotifyEventMessage : MessageBase
    {
        public ClientNotificationEventType EventType { get; set; }
        public string UserName { get; set; }
        public Guid GuidRef { get; set; }

        public ClientNotifyEventMessage()
        {
        }

        public ClientNotifyEventMessage(ProcessorBase aSender)
        {
        }
    }

    /// <summary>
    /// Asks the client that holds a lock to give it up; the client answers with a reply.
    /// </summary>
    public class ClientTerminateClaimMessage : TerminateClaimMessage
    {
        public ClientTerminateClaimMessage()
        {
        }

        /// <summary>
        /// Copies only the project, partition and lock identifiers, so the request pushed to the
        /// lock holder names exactly the claim it came from; a null claim throws.
        /// </summary>
        public ClientTerminateClaimMessage(TerminateClaimMessage aClaim)
        {
            ProjectGuid = aClaim.ProjectGuid;
            PartitionGuid = aClaim.PartitionGuid;
            LockGuid = aClaim.LockGuid;
        }
    }

    /// <summary>
    /// Tells project members what happened to a partition lock.
    /// </summary>
    public class PartitionStateNotificationMessage : MessageBase
    {
        public Lock Lock { get; set; }
        public PartitionStateType EventType { get; set; }
        public bool HasChanges { get; set; }
        public string UserName { get; set; }

        public PartitionStateNotificationMessage()
        {
        }

        public PartitionStateNotificationMessage(ProcessorBase aSender)
        {
        }
    }

    /// <summary>
    /// The current maintenance message (a Qml text), or null when it was removed.
    /// </summary>
    public class MaintenanceInfoMessage : MessageBase
    {
        /// <summary>
        /// Null omits the attribute, so the receiver also gets null; an empty string is sent as an
        /// empty attribute and arrives empty.
        /// </summary>
        public string Message { get; set; }

        public MaintenanceInfoMessage()
        {
        }

        public MaintenanceInfoMessage(ProcessorBase aSender)
        {
        }
    }

    public class ProjectUpdatedEventMessage : MessageBase
    {
        public Project Project { get; set; }

        public ProjectUpdatedEventMessage()
        {
        }

        public ProjectUpdatedEventMessage(ProcessorBase aSender)
        {
        }
    }

    public class PasswordChangedEventMessage : MessageBase
    {
        public string UserName { get; set; }
        public string Password { get; set; }

        public PasswordChangedEventMessage()
        {
        }

        public PasswordChangedEventMessage(ProcessorBase aSender)
        {
        }
    }

    /// <summary>
    /// The reply to RequestBlob: BlobTypeId is -1 when no blob is delivered.
    /// </summary>
    public class BlobDataMessage : MessageBase
    {
        /// <summary>
        /// Any value other than -1 names the blob type of BlobData.
        /// </summary>
        public int BlobTypeId { get; set; }
        public byte[] BlobData { get; set; }
        public BlobState State { get; set; }

        public BlobDataMessage()
        {
        }

        public BlobDataMessage(ProcessorBase aSender)
        {
        }
    }

    /// <summary>
    /// The licence counts per CAL type (purchased and used) and the licensed components.
    /// </summary>
    public class LicenseInfoMessage : MessageBase
    {
        /// <summary>
        /// Qml nodes are appended as children under their own tag names, not under the property
        /// name, so the two overviews are told apart only by the tags they carry.
        /// </summary>
        public QmlElementNode LicenseOverview { get; set; }
        public QmlElementNode ComponentOverview { get; set; }

        public LicenseInfoMessage()
        {
        }

        public LicenseInfoMessage(ProcessorBase aSender)
        {
        }
    }

    /// <summary>
    /// Sent by member name; a receiver without a matching name fails to parse the message.
    /// </summary>
    public enum ClientNotificationEventType
    {
        UserJoined,
        UserLeft,
        ProjectLocked,
        ProjectDeactivated,
        UserDeactivated,
        UserLogoutKicked,
        Refresh,
        BuildStructureAvailable
    }

    /// <summary>
    /// Also sent by name, so the same rule holds for renamed or added members.
    /// </summary>
    public enum PartitionStateType
    {
        DeletedPartition,
        ReplacedLock,
        LockObtained,
        LockRevoked,
        Terminated,
        Unlocked,
        Commit
    }

    public enum LicenseAction
    {
        Activate,
        Update,
        Deactivate
    }
}
