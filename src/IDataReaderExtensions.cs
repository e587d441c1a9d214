/*
 * Adds name-based overloads to IDataReader: each one looks the column name up with GetOrdinal and
 * then calls the reader's own index-based getter. For an IDataReader receiver, C# picks these
 * overloads over the matching IDataRecord ones.
 */
using System.Data;

namespace Dravora.Data
{
    public static class IDataReaderExtensions
    {
        /// <summary>
        /// The ordinal is looked up again on every call, so a name missing from the result fails in
        /// GetOrdinal before any value is read.
        /// </summary>
        public static bool GetBoolean(this IDataReader dataReader, string columnName)
        {
            return dataReader.GetBoolean(dataReader.GetOrdinal(columnName));
        }


        public static string GetString(this IDataReader dataReader, string columnName)
        {
            return dataReader.GetString(dataReader.GetOrdinal(columnName));
        }


        public static short GetInt16(this IDataReader dataReader, string columnName)
        {
            return dataReader.GetInt16(dataReader.GetOrdinal(columnName));
        }


        /// <summary>
        /// Check this first for nullable columns, because the typed getters here do no DBNull
        /// handling.
        /// </summary>
        public static bool IsDBNull(this IDataReader dataReader, string columnName)
        {
            return dataReader.IsDBNull(dataReader.GetOrdinal(columnName));
        }


        public static int GetInt32(this IDataReader dataReader, string columnName)
        {
            return dataReader.GetInt32(dataReader.GetOrdinal(columnName));
        }
    }
}
