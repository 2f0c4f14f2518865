/*
 * Declares the row classes that map to database tables through Row<T>, one public read/write
 * property per column. Several classes expose static PropertyInfoEx accessors that look their
 * column up by name in the per-type Properties dictionary, so renaming a property means renaming
 * its string as well. PropertyValue also serves as a named, typed value: its second constructor
 * chooses DataType and the matching Value* field from the runtime type of the value passed in.
 */
using System;

namespace Elravo.Server.Shared.Rows
{
    public class PrimaryRight : Row<PrimaryRight>
    {
        public Guid IdProject { get; set; }
        public Guid IdUser { get; set; }
        public RightLevel RightLevel { get; set; }

        /// <summary>
        /// Each accessor looks the column up by name on every call, and the string has to match the
        /// property name exactly.
        /// </summary>
        public static PropertyInfoEx IdProjectProperty { get { return Properties["IdProject"]; } }
        public static PropertyInfoEx IdUserProperty { get { return Properties["IdUser"]; } }
        public static PropertyInfoEx RightLevelProperty { get { return Properties["RightLevel"]; } }
    }

    /// <summary>
    /// A partition lock of a user on a project.
    /// </summary>
    public class Lock : Row<Lock>
    {
        public Guid IdProject { get; set; }
        public Guid IdLocker { get; set; }
        public string LockerName { get; set; }
        public Guid Partition { get; set; }
        public string MachineName { get; set; }
        public DateTime DateAquired { get; set; }

        public static PropertyInfoEx IdProjectProperty { get { return Properties["IdProject"]; } }
        public static PropertyInfoEx IdLockerProperty { get { return Properties["IdLocker"]; } }
        public static PropertyInfoEx LockerNameProperty { get { return Properties["LockerName"]; } }
    }

    public class Blob : Row<Blob>
    {
        public int Size { get; set; }
        public byte[] BlobData { get; set; }
        public string FingerPrint { get; set; }
        public BlobType BlobType { get; set; }
    }

    /// <summary>
    /// The single row of the table ServerInfo.
    /// </summary>
    public class ServerInfo : Row<ServerInfo>
    {
        /// <summary>
        /// A compile-time constant, so other assemblies that read it embed the value they were
        /// built against.
        /// </summary>
        public const int CurrentDbSchemaVersion = 19;

        /// <summary>
        /// Fixed key of the one ServerInfo row, identical on every server.
        /// </summary>
        public static readonly Guid ServerInfoGuid = new Guid("D3318C0D-E832-486e-8398-EF67051B3084");

        public string DisplayName { get; set; }
        public int DbSchemaVersion { get; set; }
    }

    public class ServerEvent : Row<ServerEvent>
    {
        public ServerEventType EventType { get; set; }
        public Guid IdUser { get; set; }
        public Guid IdProject { get; set; }
        public string Message { get; set; }
        public string CustomData { get; set; }
        public DateTime Timestamp { get; set; }

        public static PropertyInfoEx IdUserProperty { get { return Properties["IdUser"]; } }
        public static PropertyInfoEx IdProjectProperty { get { return Properties["IdProject"]; } }
    }

    public class PropertyDefinition : Row<PropertyDefinition>
    {
        public string PropertyName { get; set; }
        public PropertyType ValueType { get; set; }
        public PropertyAssociation AssociatedTo { get; set; }
        public string DefaultValue { get; set; }
        public byte[] DefaultBlob { get; set; }
    }

    /// <summary>
    /// A typed value: a server property stored in the database, or a named value sent to clients.
    /// </summary>
    public class PropertyValue : Row<PropertyValue>
    {
        public Guid IdDefinition { get; set; }
        public Guid IdLink1 { get; set; }
        public Guid IdLink2 { get; set; }
        public Guid IdLink3 { get; set; }
        public string ValueText { get; set; }
        public long ValueInteger { get; set; }
        public byte[] ValueBlob { get; set; }
        public double ValueFloat { get; set; }

        /// <summary>
        /// Name and DataType carry the Calculated attribute, so they are never written to the
        /// table.
        /// </summary>
        [Calculated]
        public string Name { get; set; }

        [Calculated]
        public PropertyType DataType { get; set; }

        public PropertyValue()
        {
        }

        /// <summary>
        /// Picks the storage field from the runtime type. For example, true gives Boolean with
        /// ValueInteger 1, 5 gives Int32 with ValueInteger 5, 5L gives Int64, and a byte[] gives
        /// Clob stored in ValueBlob. Anything else, including null, double or Guid, falls to Text;
        /// 3.5 becomes its current-culture ToString text, and null leaves ValueText null.
        /// </summary>
        public PropertyValue(string aName, object aValue)
        {
            Name = aName;
            if (aValue is bool)
            {
                DataType = PropertyType.Boolean;
                ValueInteger = (bool)aValue ? 1 : 0;
            }
            else if (aValue is int || aValue is long)
            {
                DataType = aValue is int ? PropertyType.Int32 : PropertyType.Int64;
                // Widens both int and long into the single long field, and DataType keeps which of
                // the two it was.
                ValueInteger = Convert.ToInt64(aValue);
            }
            else if (aValue is byte[])
            {
                DataType = PropertyType.Clob;
                ValueBlob = (byte[])aValue;
            }
            else
            {
                DataType = PropertyType.Text;
                ValueText = aValue == null ? null : aValue.ToString();
            }
        }

        /// <summary>
        /// Stores the Guid's default hyphenated string form in ValueText. DataType and the other
        /// Value* fields are left as they are.
        /// </summary>
        public void SetGuid(Guid aValue)
        {
            ValueText = aValue.ToString();
        }
    }
}
