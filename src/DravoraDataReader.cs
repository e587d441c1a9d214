/*
 * Wraps one SqlDataReader together with the connection and command behavior it was opened with, so
 * that mapping code can use it as an IDravoraDataReader. Every data and schema member forwards
 * straight to the wrapped reader. Only Close does more: it uses the stored behavior to decide
 * whether to close the connection as well. Enumeration and direct Read calls advance the same
 * reader, so a row consumed one way is gone for the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dravora.Contracts;

namespace Dravora.Data
{
    /// <summary>
    /// Passes every member through to the SqlDataReader. Closing or disposing it closes the reader
    /// and, when the behavior includes CloseConnection, the command's connection. Enumerating it
    /// reads the next row on each step and yields the reader as that row's record.
    /// </summary>
    public sealed class DravoraDataReader : IDravoraDataReader, IEnumerable<IDravoraDataRecord>
    {
        private readonly SqlDataReader _reader;
        private readonly SqlConnection _connection;
        private readonly CommandBehavior _behavior;

        public DravoraDataReader(SqlDataReader reader, SqlCommand command, CommandBehavior behavior)
        {
            _reader = reader;
            // The connection is taken at construction, so Close shuts this one even if the command
            // is later pointed elsewhere. A command with no connection leaves null here, which
            // Close's check allows.
            _connection = command.Connection;
            _behavior = behavior;
        }

        #region IDataReader members

        public int Depth { get { return _reader.Depth; } }

        public bool IsClosed { get { return _reader.IsClosed; } }

        public int RecordsAffected { get { return _reader.RecordsAffected; } }

        public void Close()
        {
            _reader.Close();
            // CommandBehavior is a flags enum, so this bit test finds CloseConnection even when it
            // is combined with other flags, for example SequentialAccess | CloseConnection. With
            // Default (0), only the reader is closed.
            if ((_behavior & CommandBehavior.CloseConnection) == CommandBehavior.CloseConnection && _connection != null)
            {
                _connection.Close();
            }
        }

        /// <summary>
        /// Dispose and Close are the same, so a using block over this reader also closes the
        /// connection when CloseConnection was requested. Repeated calls simply repeat Close.
        /// </summary>
        public void Dispose() { Close(); }

        public DataTable GetSchemaTable() { return _reader.GetSchemaTable(); }

        public bool NextResult() { return _reader.NextResult(); }

        public bool Read() { return _reader.Read(); }

        #endregion

        #region IDataRecord members

        public int FieldCount { get { return _reader.FieldCount; } }

        public object this[int i] { get { return _reader[i]; } }

        public object this[string name] { get { return _reader[name]; } }

        public bool GetBoolean(int i) { return _reader.GetBoolean(i); }

        public byte GetByte(int i) { return _reader.GetByte(i); }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length) { return _reader.GetBytes(i, fieldOffset, buffer, bufferOffset, length); }

        public char GetChar(int i) { return _reader.GetChar(i); }

        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length) { return _reader.GetChars(i, fieldOffset, buffer, bufferOffset, length); }

        public IDataReader GetData(int i) { return ((IDataRecord)_reader).GetData(i); }

        public string GetDataTypeName(int i) { return _reader.GetDataTypeName(i); }

        public DateTime GetDateTime(int i) { return _reader.GetDateTime(i); }

        public decimal GetDecimal(int i) { return _reader.GetDecimal(i); }

        public double GetDouble(int i) { return _reader.GetDouble(i); }

        public Type GetFieldType(int i) { return _reader.GetFieldType(i); }

        public float GetFloat(int i) { return _reader.GetFloat(i); }

        public Guid GetGuid(int i) { return _reader.GetGuid(i); }

        public short GetInt16(int i) { return _reader.GetInt16(i); }

        public int GetInt32(int i) { return _reader.GetInt32(i); }

        public long GetInt64(int i) { return _reader.GetInt64(i); }

        public string GetName(int i) { return _reader.GetName(i); }

        public int GetOrdinal(string name) { return _reader.GetOrdinal(name); }

        public string GetString(int i) { return _reader.GetString(i); }

        public object GetValue(int i) { return _reader.GetValue(i); }

        public int GetValues(object[] values) { return _reader.GetValues(values); }

        public bool IsDBNull(int i) { return _reader.IsDBNull(i); }

        #endregion

        #region IEnumerable members

        public IEnumerator<IDravoraDataRecord> GetEnumerator()
        {
            // Each step advances the shared reader and yields this same object. A record kept from
            // an earlier step therefore shows the current row, not its own, so copy its values
            // inside the loop. Enumerating a second time continues from where the first stopped
            // rather than starting over.
            while (Read())
            {
                yield return this;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        #endregion
    }
}
