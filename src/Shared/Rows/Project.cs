/*
 * Defines the project row: its persisted columns, an icon marked Attached, values marked
 * Calculated that are filled per request, and static accessors for the column descriptors. Each
 * accessor indexes the Properties table of Row<Project> by a literal name on every call, so the
 * string must match the property name. QmlConverter sends every public property, calculated ones
 * included, whenever its value is non-null and not Guid.Empty.
 */
using System;
using Elravo.Utils.Data;

namespace Elravo.Server.Shared.Rows
{
    public class Project : Row<Project>
    {
        public enum ReasonCodes
        {
            None,
            ProjectAlreadyInUse,
            ProjectDeactivated,
            ProjectDisabled,
            ProjectLockedExclusively
        }

        public string DisplayName { get; set; }
        public string DetailName { get; set; }
        public Guid MainProjectGuid { get; set; }
        public bool Active { get; set; }
        public DateTime CreationTimeStamp { get; set; }
        /// <summary>
        /// Travels over the wire as ticks and is read back as UTC.
        /// </summary>
        public DateTime LastPublishingTimeStamp { get; set; }
        public bool IsOnlineProject { get; set; }
        /// <summary>
        /// A Guid.Empty value is left out of the Qml form.
        /// </summary>
        public Guid IdProjectIcon { get; set; }
        /// <summary>
        /// An enum, so its column kind is StringMap with an Int32 column.
        /// </summary>
        public IconType IconType { get; set; }
        public string PartitionHash { get; set; }
        public int SaveFileVersion { get; set; }
        public PropertyDictionary ScmConfiguration { get; set; }
        public Guid ScmProviderGuid { get; set; }
        public bool ExclusivelyLocked { get; set; }
        /// <summary>
        /// A string, not a DateTime, so it is a String column and is sent exactly as given.
        /// </summary>
        public string ExclusiveLockedAt { get; set; }
        public Guid IdLocker { get; set; }
        public string LockerName { get; set; }

        /// <summary>
        /// The icon, kept in the Blobs table (IdProjectIcon).
        /// </summary>
        [Attached]
        public byte[] ProjectIcon { get; set; }

        /// <summary>
        /// Calculated members set IsCalculated on their PropertyInfoEx, but they remain public
        /// read-write properties, so PropertyDict lists them as well.
        /// </summary>
        [Calculated]
        public RightLevel RightLevel { get; set; }

        [Calculated]
        public bool IsAvailable { get; set; }

        [Calculated]
        public ReasonCodes ReasonCode { get; set; }

        /// <summary>
        /// Set in the constructor, so a new Project starts with an empty dictionary; it travels as
        /// a CustomInfo child element unless it is set to null.
        /// </summary>
        [Calculated]
        public PropertyDictionary CustomInfo { get; set; }

        [Calculated]
        public int UsersCurrentlyWorking { get; set; }

        /// <summary>
        /// No accessor exists here for CreationTimeStamp, IsOnlineProject, ProjectIcon or the
        /// calculated members.
        /// </summary>
        public static PropertyInfoEx DisplayNameProperty { get { return Properties["DisplayName"]; } }
        public static PropertyInfoEx DetailNameProperty { get { return Properties["DetailName"]; } }
        public static PropertyInfoEx MainProjectGuidProperty { get { return Properties["MainProjectGuid"]; } }
        public static PropertyInfoEx ActiveProperty { get { return Properties["Active"]; } }
        public static PropertyInfoEx LastPublishingTimeStampProperty { get { return Properties["LastPublishingTimeStamp"]; } }
        public static PropertyInfoEx IdProjectIconProperty { get { return Properties["IdProjectIcon"]; } }
        public static PropertyInfoEx IconTypeProperty { get { return Properties["IconType"]; } }
        public static PropertyInfoEx PartitionHashProperty { get { return Properties["PartitionHash"]; } }
        public static PropertyInfoEx SaveFileVersionProperty { get { return Properties["SaveFileVersion"]; } }
        public static PropertyInfoEx ScmConfigurationProperty { get { return Properties["ScmConfiguration"]; } }
        public static PropertyInfoEx ScmProviderGuidProperty { get { return Properties["ScmProviderGuid"]; } }
        public static PropertyInfoEx ExclusivelyLockedProperty { get { return Properties["ExclusivelyLocked"]; } }
        public static PropertyInfoEx ExclusiveLockedAtProperty { get { return Properties["ExclusiveLockedAt"]; } }
        public static PropertyInfoEx IdLockerProperty { get { return Properties["IdLocker"]; } }
        public static PropertyInfoEx LockerNameProperty { get { return Properties["LockerName"]; } }

        public Project()
        {
            CustomInfo = new PropertyDictionary();
        }

        public override string ToString()
        {
            // Returns null when DisplayName is null.
            return DisplayName;
        }
    }
}
