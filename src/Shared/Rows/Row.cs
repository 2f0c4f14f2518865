using System;

namespace Elravo.Server.Shared.Rows
{
    /// <summary>
    /// A database row: its public read/write properties (but Guid) are the columns of the table
    /// named after the class plus "s".
    /// </summary>
    public interface IRow
    {
        Guid Guid { get; set; }

        PropertyDict GetPropertyInfo();
    }

    /// <summary>
    /// Marks a row property that is computed by the server: never written, read when a column of that name is present.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CalculatedAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a row property whose data is stored elsewhere (e.g. the Blobs table): its column is written as NULL.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AttachedAttribute : Attribute
    {
    }

    public abstract class Row<T> : IRow, ICloneable where T : Row<T>, new()
    {
        private static readonly PropertyDict sProperties = new PropertyDict(typeof(T));
        private static readonly PropertyInfoEx sGuidProperty = new PropertyInfoEx(typeof(T).GetProperty("Guid"));

        public static PropertyDict Properties
        {
            get { return sProperties; }
        }

        public static PropertyInfoEx GuidProperty
        {
            get { return sGuidProperty; }
        }

        public Guid Guid { get; set; }

        protected Row()
        {
            Guid = Guid.NewGuid();
        }

        public PropertyDict GetPropertyInfo()
        {
            return sProperties;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
