/*
 * Reads typed values from an IDataRecord by column name or by ordinal. Each name overload resolves
 * the ordinal with GetOrdinal and forwards to an index-based getter. The nullable value-type
 * readers go through GetNullable, which tests IsDBNull first and runs the conversion only when the
 * field holds a value. GetNullableString does the same test inline and returns null for DBNull.
 */
using System;
using System.Data;

namespace Dravora.Data
{
    public static class IDataRecordExtensions
    {
        public static bool GetBoolean(this IDataRecord record, string columnName)
        {
            return record.GetBoolean(record.GetOrdinal(columnName));
        }


        public static string GetString(this IDataRecord record, string columnName)
        {
            return record.GetString(record.GetOrdinal(columnName));
        }


        public static decimal GetDecimal(this IDataRecord record, string columnName)
        {
            return record.GetDecimal(record.GetOrdinal(columnName));
        }


        public static DateTime GetDateTime(this IDataRecord record, string columnName)
        {
            return record.GetDateTime(record.GetOrdinal(columnName));
        }


        /// <summary>
        /// Forwards to the ordinal overload so that the DBNull test lives in one place.
        /// </summary>
        public static DateTime? GetNullableDateTime(this IDataRecord record, string columnName)
        {
            return record.GetNullableDateTime(record.GetOrdinal(columnName));
        }


        public static DateTime? GetNullableDateTime(this IDataRecord record, int index)
        {
            // The lambda captures the record, so the delegate needs only the ordinal.
            return GetNullable<DateTime>(record, index, ordinal => record.GetDateTime(ordinal));
        }


        public static string GetNullableString(this IDataRecord record, string columnName)
        {
            return record.GetNullableString(record.GetOrdinal(columnName));
        }


        public static string GetNullableString(this IDataRecord record, int index)
        {
            // String is a reference type and cannot meet GetNullable's struct constraint, so the
            // DBNull test is written out here.
            return record.IsDBNull(index) ? null : record.GetString(index);
        }


        public static decimal? GetNullableDecimal(this IDataRecord record, int index)
        {
            return GetNullable<decimal>(record, index, ordinal => record.GetDecimal(ordinal));
        }


        public static decimal? GetNullableDecimal(this IDataRecord record, string columnName)
        {
            return record.GetNullableDecimal(record.GetOrdinal(columnName));
        }


        /// <summary>
        /// There is no DBNull test here; use GetNullableInt32 for columns that may be null.
        /// </summary>
        public static int GetInt32(this IDataRecord record, string columnName)
        {
            return record.GetInt32(record.GetOrdinal(columnName));
        }


        public static int? GetNullableInt32(this IDataRecord record, string columnName)
        {
            return record.GetNullableInt32(record.GetOrdinal(columnName));
        }


        public static int? GetNullableInt32(this IDataRecord record, int index)
        {
            return GetNullable<int>(record, index, ordinal => record.GetInt32(ordinal));
        }


        public static short GetInt16(this IDataRecord record, string columnName)
        {
            return record.GetInt16(record.GetOrdinal(columnName));
        }


        /// <summary>
        /// Per ADO.NET, a null field comes back as DBNull.Value rather than as null.
        /// </summary>
        public static object GetValue(this IDataRecord record, string columnName)
        {
            return record.GetValue(record.GetOrdinal(columnName));
        }


        public static Guid GetGuid(this IDataRecord record, string columnName)
        {
            return record.GetGuid(record.GetOrdinal(columnName));
        }


        /// <summary>
        /// For example, a DBNull field yields a T? with no value and convert is never called; a
        /// field holding 5 runs convert and wraps the result as 5.
        /// </summary>
        private static T? GetNullable<T>(this IDataRecord record, int ordinal, Conversion<T> convert) where T : struct
        {
            // The cast gives both branches of the conditional the common type T?.
            return record.IsDBNull(ordinal) ? (T?) null : convert(ordinal);
        }


        /// <summary>
        /// Takes the ordinal and returns the typed value, letting GetNullable reuse any index-based
        /// getter.
        /// </summary>
        private delegate T Conversion<T>(int ordinal);
    }
}
