/*
 * Converts database results into rows: reader records become column-name-to-value dictionaries,
 * and either those dictionaries or a live reader can fill an IRow. SetRowValue is the shared step
 * for both filling paths. It looks up each column in the row's property table and converts the
 * value according to that property's declared type. Columns the row type does not list are
 * skipped, so extra columns in a query do no harm, but both filling paths require a Guid column.
 */
using System.Collections.Generic;
using System.Data.Common;
using Elravo.Server.Shared.Rows;

namespace Elravo.Server.Server.Database
{
    /// <summary>
    /// Some helper functions for the database stuff.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// Reads only the reader's current record, so Read must already have returned true; values
        /// are kept as returned, DBNull included, and a repeated column name keeps the value of its
        /// last column.
        /// </summary>
        public static Dictionary<string,object> ReadFromDbReader(DbDataReader aReader)
        {
            var lDict = new Dictionary<string, object>();
            for(int i=0; i< aReader.FieldCount; i++)
            {
                lDict[aReader.GetName(i)] = aReader.GetValue(i);
            }

            return lDict;
        }  

        /// <summary>
        /// Consumes the forward-only reader to its end, one dictionary per record; a query with no
        /// records yields an empty list.
        /// </summary>
        public static List<Dictionary<string,object>> ReadAllFromDbReader(DbDataReader aReader)
        {
            var lRows = new List<Dictionary<string, object>>();
            while (aReader.Read())
            {
                var lRow = ReadFromDbReader(aReader);
                lRows.Add(lRow);
            }

            return lRows;
        }

        private static void SetRowValue(IRow aRow, string aColName, object aValue)
        {
            PropertyDict lPropInfo = aRow.GetPropertyInfo();

            PropertyInfoEx lInfo;
            if (lPropInfo.TryGetValue(aColName, out lInfo) == false)
            {
                // not supported by the row type - just ignore
                return;
            }

            switch (lInfo.Type)
            {
                case PropertyType.String:
                    if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, null, null);
                    }
                    else
                    {
                        lInfo.PropertyInfo.SetValue(aRow, aValue.ToString(), null);
                    }                    
                    break;

                // Bool, Int and Long have no DBNull branch, so a null column goes straight to
                // Convert, which throws InvalidCastException for DBNull.
                case PropertyType.Bool:
                    lInfo.PropertyInfo.SetValue(aRow, System.Convert.ToBoolean(aValue), null);
                    break;

                case PropertyType.Int:
                    lInfo.PropertyInfo.SetValue(aRow, System.Convert.ToInt32(aValue), null);
                    break;

                case PropertyType.Long:
                    lInfo.PropertyInfo.SetValue(aRow, System.Convert.ToInt64(aValue), null);
                    break;

                // The stored value is read as a UTC tick count; for example 10,000,000 ticks
                // becomes one second past midnight on 1 January of year 1, and DBNull maps to tick
                // 0.
                case PropertyType.Date:
                    if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, new System.DateTime(0, System.DateTimeKind.Utc), null);
                    }else{
                        lInfo.PropertyInfo.SetValue(aRow, new System.DateTime(System.Convert.ToInt64(aValue), System.DateTimeKind.Utc), null);
                    }
                    
                    break;

                case PropertyType.Guid:
                     if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, System.Guid.Empty, null);
                    }else{
                        lInfo.PropertyInfo.SetValue(aRow, new System.Guid(aValue.ToString()), null);
                    }                    
                    break;

                case PropertyType.Json:
                    if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, null, null);
                    }else{
                        lInfo.PropertyInfo.SetValue(aRow, aValue, null);
                    }                    
                    break;

                // StringMap columns are stored as integers, and DBNull becomes 0 rather than null.
                case PropertyType.StringMap:
                    if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, 0, null);
                    }
                    else
                    {
                        lInfo.PropertyInfo.SetValue(aRow, System.Convert.ToInt32(aValue), null);
                    }
                    break;

                case PropertyType.PropertyValue:
                     if (aValue is System.DBNull)
                    {
                        lInfo.PropertyInfo.SetValue(aRow, null, null);
                    }else{
                        lInfo.PropertyInfo.SetValue(aRow, new Elravo.Utils.Data.PropertyDictionary(aValue.ToString()), null);
                    }
                    break;
            }
        }
                
        public static void FillRowFromDict(Dictionary<string,object> aValueDict, IRow aRow)
        {
            // Guid is assigned after this loop, so it overrides anything SetRowValue wrote for a
            // Guid column; a dictionary without a Guid key throws KeyNotFoundException.
            foreach(var lPair in aValueDict)
            {   
                SetRowValue(aRow, lPair.Key, lPair.Value);
            }          

            // always read GUID
            aRow.Guid = new System.Guid(aValueDict["Guid"].ToString());
        }

        public static void ReadFromDbReader(DbDataReader aReader, IRow aRow)
        {
            // Here Guid is set before the column loop, the reverse of FillRowFromDict, so if the
            // property table lists Guid, SetRowValue applies that column again afterwards.
            aRow.Guid = new System.Guid( aReader["Guid"].ToString() );

            for (int i = 0; i < aReader.FieldCount; i++)
            {
                SetRowValue(aRow, aReader.GetName(i), aReader[i]);                
            }                      
        }
    }
}
