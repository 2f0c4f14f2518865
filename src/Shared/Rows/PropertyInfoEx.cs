/*
 * Describes the columns of a row type by reflection. PropertyDict collects every public read-write
 * instance property except Guid, keyed without regard to case, and wraps each in a PropertyInfoEx.
 * That wrapper records whether the property is marked Calculated or Attached, and which
 * PropertyType and ADO.NET DbType its CLR type maps to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Elravo.Utils.Data;

namespace Elravo.Server.Shared.Rows
{
    /// <summary>
    /// A row property with its column type. Compared by reference: a clone is another column key.
    /// </summary>
    public class PropertyInfoEx : ICloneable
    {
        public PropertyInfo PropertyInfo { get; private set; }

        public string Name
        {
            get { return PropertyInfo.Name; }
        }

        public PropertyType Type { get; private set; }

        public DbType DbType { get; private set; }

        public bool IsCalculated { get; private set; }

        public bool IsAttached { get; private set; }

        public PropertyInfoEx(PropertyInfo aPropertyInfo)
        {
            PropertyInfo = aPropertyInfo;
            IsCalculated = aPropertyInfo.IsDefined(typeof(CalculatedAttribute), true);
            IsAttached = aPropertyInfo.IsDefined(typeof(AttachedAttribute), true);

            Type lType = aPropertyInfo.PropertyType;
            // Enums are checked first, so IconType or RightLevel get StringMap with an Int32
            // column; the checks compare exact types, so bool?, int? or string fall through to
            // String.
            if (lType.IsEnum)
            {
                Type = PropertyType.StringMap;
                DbType = DbType.Int32;
            }
            else if (lType == typeof(bool))
            {
                Type = PropertyType.Bool;
                DbType = DbType.Boolean;
            }
            else if (lType == typeof(int))
            {
                Type = PropertyType.Int;
                DbType = DbType.Int32;
            }
            else if (lType == typeof(long))
            {
                Type = PropertyType.Long;
                DbType = DbType.Int64;
            }
            else if (lType == typeof(DateTime))
            {
                Type = PropertyType.Date;
                // DateTime gets an Int64 column, not a date column.
                DbType = DbType.Int64;
            }
            else if (lType == typeof(Guid))
            {
                Type = PropertyType.Guid;
                // Guid is stored in a string column.
                DbType = DbType.String;
            }
            else if (lType == typeof(byte[]))
            {
                // byte[] and double share the Json kind but keep different DbTypes (Binary and
                // Double), so only DbType tells them apart.
                Type = PropertyType.Json;
                DbType = DbType.Binary;
            }
            else if (lType == typeof(double))
            {
                Type = PropertyType.Json;
                DbType = DbType.Double;
            }
            else if (lType == typeof(PropertyDictionary))
            {
                Type = PropertyType.PropertyValue;
                DbType = DbType.String;
            }
            else
            {
                Type = PropertyType.String;
                DbType = DbType.String;
            }
        }

        public object Clone()
        {
            // A shallow copy that shares the same PropertyInfo object.
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Column name to property, in declaration order; Guid is not part of it.
    /// </summary>
    public class PropertyDict : Dictionary<string, PropertyInfoEx>
    {
        public PropertyDict(Type aRowType)
            : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (PropertyInfo lInfo in aRowType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only or write-only properties and Guid are not made into columns.
                if (lInfo.CanRead && lInfo.CanWrite && lInfo.Name != "Guid")
                {
                    this[lInfo.Name] = new PropertyInfoEx(lInfo);
                }
            }
        }
    }
}
