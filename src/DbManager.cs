/*
 * Runs SQL Server commands and stored procedures through a fluent setup: a SetCommand or
 * SetSpCommand call stores the text, type and parameters, and an Execute or Begin method turns
 * them into a SqlCommand through GetCommand. Outside an ambient transaction each manager owns one
 * connection, which Dispose closes only when the last run asked for it through the
 * _closeConnection flag. Inside a transaction, managers on the same thread share one open
 * connection per connection string, and the transaction's completion closes them all. Stored
 * procedures called with bare values have their parameters derived from the server once and then
 * served from DbParameterCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Transactions;
using System.Xml;
using Dravora.Configuration;
using Dravora.Contracts;
using Dravora.Core.Collections.Generic;
using Dravora.Core.Threading;
using Dravora.Core.Util;
using Dravora.Data.Mapping;

namespace Dravora.Data
{
    public sealed class DbManager : IDisposable
    {
        /// <summary>
        /// Uses the name of the first configured connection string.
        /// </summary>
        public DbManager() : this(ConfigurationProvider.Instance.ConnectionStrings[0].Name) { }

        /// <summary>
        /// Set by the first Dispose call whether or not the connection was closed, so any later
        /// Dispose does nothing.
        /// </summary>
        private bool _disposed = false;
        private EventHandler<StateChangeEventArgs> _connectionStateChanged;
        private EventHandler _connectionDisposed = null;

        private readonly DbConnectionString _connectionString;
        private int _commandTimeout = 30;
        private SqlConnection _connection;
        /// <summary>
        /// Set by each Execute or Begin method; Dispose closes the connection only when it is true.
        /// </summary>
        private bool _closeConnection;
        private string _commandText;
        private CommandType _commandType;
        /// <summary>
        /// Explicit parameters and bare values are kept apart; each SetCommand overload replaces
        /// only its own field, so the other one keeps whatever an earlier call stored.
        /// </summary>
        private SqlParameter[] _parameters;
        private object[] _parameterValues;
        private object _returnValue;
        private SqlCommand _command;
        /// <summary>
        /// The last command that took the explicit parameters, kept so the next command can clear
        /// them from it before adding them again.
        /// </summary>
        private SqlCommand _parametersCommand;
        /// <summary>
        /// Filled by ExecuteNonQuery only; stays null until then.
        /// </summary>
        private IList<object> _outputValues;

        /// <summary>
        /// The name and the decrypt flag go to DbConnectionString, which supplies the connection
        /// string used for the connection and as part of the parameter-cache key.
        /// </summary>
        public DbManager(string connectionStringName, bool decrypt = false)
        {
            _connectionString = new DbConnectionString(connectionStringName, decrypt);
        }

        #region public methods
        
        public DbManager SetCommand(string commandText) { return SetCommand(CommandType.Text, commandText); }

        /// <summary>
        /// The null argument binds to the SqlParameter[] overload, because it is more specific than
        /// object[], so this call also clears any explicit parameters.
        /// </summary>
        public DbManager SetCommand(CommandType commandType, string commandText) { return SetCommand(commandType, commandText, null); }

        /// <summary>
        /// Returns this manager so an Execute call can follow directly.
        /// </summary>
        public DbManager SetCommand(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            _commandType = commandType;
            _commandText = commandText;
            _parameters = parameters;
            return this;
        }

        /// <summary>
        /// Values are matched to parameters by position when GetCommand runs, and only for stored
        /// procedures; with CommandType.Text they are ignored.
        /// </summary>
        public DbManager SetCommand(CommandType commandType, string commandText, params object[] parameterValues)
        {
            _commandType = commandType;
            _commandText = commandText;
            _parameterValues = parameterValues;
            return this;
        }

        /// <summary>
        /// Set by BeginExecuteNonQuery to the command it started; the other methods create and
        /// dispose their own commands.
        /// </summary>
        public SqlCommand Command { get { return _command; } set { _command = value; } }

        public int CommandTimeout { get { return _commandTimeout; } set { _commandTimeout = value; } }

        /// <summary>
        /// Keeps its previous value when a run has no ReturnValue parameter.
        /// </summary>
        public object ReturnValue { get { return _returnValue; } }

        public IList<object> OutputValues { get { return _outputValues; } }

        public DbManager SetSpCommand(string commandText)
        {
            return SetCommand(CommandType.StoredProcedure, commandText);
        }

        public DbManager SetSpCommand(string commandText, params SqlParameter[] parameters)
        {
            return SetCommand(CommandType.StoredProcedure, commandText, parameters);
        }

        public DbManager SetSpCommand(string commandText, params object[] parameterValues)
        {
            return SetCommand(CommandType.StoredProcedure, commandText, parameterValues);
        }

        /// <summary>
        /// Returns the affected row count from SqlCommand.ExecuteNonQuery, then reads ReturnValue
        /// and OutputValues from the command's parameters before the command is disposed.
        /// </summary>
        public int ExecuteNonQuery()
        {
            _closeConnection = true;
            using (var command = GetCommand())
            {
                var returnValue = command.ExecuteNonQuery();

                // Takes only the first parameter with ReturnValue direction.
                foreach (SqlParameter parameter in command.Parameters.Cast<SqlParameter>().Where(parameter => parameter.Direction == ParameterDirection.ReturnValue))
                {
                    _returnValue = parameter.Value;
                    break;
                }

                _outputValues = new List<object>();
                // Collects Output parameters in their collection order; InputOutput parameters are
                // not included.
                foreach (SqlParameter parameter in command.Parameters.Cast<SqlParameter>().Where(parameter => parameter.Direction == ParameterDirection.Output))
                {
                    _outputValues.Add(parameter.Value);
                }

                return returnValue;
            }
        }

        public IDravoraDataReader ExecuteReader(CommandBehavior commandBehavior = CommandBehavior.Default)
        {
            // With CloseConnection the reader closes the connection itself; otherwise the
            // connection stays open until this manager is disposed, and Dispose closes it.
            _closeConnection = !commandBehavior.HasFlag(CommandBehavior.CloseConnection);
            var command = GetCommand();
            // The reader gets the command and the same behavior as well, so it can manage both
            // once reading ends.
            return new DravoraDataReader(command.ExecuteReader(commandBehavior), command, commandBehavior);
        }

        public DataTable ExecuteDataTable()
        {
            // Runs with the default behavior, so the connection stays open after the table is
            // loaded until Dispose closes it.
            using (var dataReader = ExecuteReader())
            {
                var dataTable = new DataTable();
                dataTable.Load(dataReader);
                return dataTable;
            }
        }

        /// <summary>
        /// Marks the connection for closing on Dispose, so the XmlReader has to be read completely
        /// before this manager is disposed.
        /// </summary>
        public XmlReader ExecuteXmlReader()
        {
            _closeConnection = true;
            var command = GetCommand();
            return command.ExecuteXmlReader();
        }

        /// <summary>
        /// Expects the command in AsyncState, as the Begin methods without a state argument set it,
        /// and disposes that command when done.
        /// </summary>
        public static void Cancel(IAsyncResult ar)
        {
            using (var command = (SqlCommand)ar.AsyncState)
            {
                command.Cancel();

                // A connection shared by an ambient transaction stays open for the other work in
                // that transaction.
                if (Transaction.Current != null)
                {
                    return;
                }

                command.Connection.Close();
            }
        }

        public IAsyncResult BeginExecuteNonQuery(AsyncCallback callback = null)
        {
            // The connection must outlive this call; the static End method disposes the command
            // and, outside an ambient transaction, closes the connection when the operation
            // finishes.
            _closeConnection = false;
            _command = GetCommand();
            // Passing the command as AsyncState is what lets the static End methods and Cancel get
            // the command back from the IAsyncResult.
            return callback == null ? _command.BeginExecuteNonQuery(null, _command) :
                _command.BeginExecuteNonQuery(SyncContextAsyncCallback.Wrap(callback), _command);
        }

        public IAsyncResult BeginExecuteReader()
        {
            return BeginExecuteReader(null);
        }

        /// <summary>
        /// Puts the command in AsyncState, which EndExecuteReader, EndExecuteObject and
        /// EndExecuteList cast back to SqlCommand.
        /// </summary>
        public IAsyncResult BeginExecuteReader(AsyncCallback callback)
        {
            _closeConnection = false;
            var command = GetCommand();
            return callback == null ? command.BeginExecuteReader(null, command) :
                command.BeginExecuteReader(SyncContextAsyncCallback.Wrap(callback), command);
        }

        public IAsyncResult BeginExecuteReader(AsyncCallback callback, object state)
        {
            _closeConnection = false;
            var command = GetCommand();
            // The caller's state is passed as AsyncState in place of the command.
            return callback == null ? command.BeginExecuteReader(null, state) :
                command.BeginExecuteReader(SyncContextAsyncCallback.Wrap(callback), state);
        }

        /// <summary>
        /// Finishes a BeginExecuteNonQuery run and returns its row count; unlike ExecuteNonQuery it
        /// does not read return or output values.
        /// </summary>
        public static int EndExecuteNonQuery(IAsyncResult ar)
        {
            using (var command = (SqlCommand)ar.AsyncState)
            {
                var returnValue = command.EndExecuteNonQuery(ar);

                // As in Cancel, a connection shared by an ambient transaction is left for its
                // completion to close.
                if (Transaction.Current == null)
                {
                    command.Connection.Close();
                }

                return returnValue;
            }
        }


        /// <summary>
        /// Maps the first row to T through its IMapDravoraDataRecord implementation and ignores any
        /// further rows.
        /// </summary>
        public static T EndExecuteObject<T>(IAsyncResult ar) where T : IMapDravoraDataRecord
        {
            using (var command = (SqlCommand)ar.AsyncState)
            {
                using (var dataReader = new DravoraDataReader(command.EndExecuteReader(ar), command, CommandBehavior.CloseConnection))
                {
                    if (dataReader.Read())
                    {
                        return Map.DataRecordToObject<T>(dataReader);
                    }
                }
            }

            // Reached when the result has no rows, so a reference type T comes back as null.
            return default(T);
        }

        public static IDravoraDataReader EndExecuteReader(IAsyncResult ar)
        {
            using (var command = (SqlCommand)ar.AsyncState)
            {
                // The reader is created with CloseConnection behavior.
                return new DravoraDataReader(command.EndExecuteReader(ar), command, CommandBehavior.CloseConnection);
            }
        }


        public static IList<T> EndExecuteList<T>(IAsyncResult ar) where T : IMapDravoraDataRecord
        {
            using (var command = (SqlCommand)ar.AsyncState)
            {
                using (var dataReader = new DravoraDataReader(command.EndExecuteReader(ar), command, CommandBehavior.CloseConnection))
                {
                    return Map.DataReaderToList<T>(dataReader);
                }
            }
        }


        /// <summary>
        /// Uses the default reader behavior, so the connection stays open after mapping until
        /// Dispose closes it.
        /// </summary>
        public T ExecuteObject<T>() where T : IMapDravoraDataRecord
        {
            using (var dataReader = ExecuteReader())
            {
                return dataReader.Read() ? Map.DataRecordToObject<T>(dataReader) : default(T);
            }
        }

        /// <summary>
        /// Maps every row to a new T, reading the whole result before returning.
        /// </summary>
        public IList<T> ExecuteList<T>() where T : IMapDravoraDataRecord
        {
            var lst = new List<T>();
            using (var dataReader = ExecuteReader())
            {
                while (dataReader.Read())
                {
                    lst.Add(Map.DataRecordToObject<T>(dataReader));
                }
            }
            // An empty result gives null, not an empty list, so callers have to check for null.
            return lst.Count <= 0 ? null : lst;
        }

        /// <summary>
        /// Returns the first column of the first row, and the connection is marked for closing on
        /// Dispose.
        /// </summary>
        public object ExecuteScalar()
        {
            _closeConnection = true;
            using (var command = GetCommand())
            {
                return command.ExecuteScalar();
            }
        }

        public T ExecuteScalar<T>()
        {
            var returnValue = ExecuteScalar();
            // Null and DBNull both give default(T); any other value goes through
            // Convert.ChangeType, so a long 42 asked for as int becomes 42, and a value that
            // cannot be converted throws.
            return returnValue == null || returnValue == DBNull.Value ? default(T) :
                (T)Convert.ChangeType(returnValue, typeof(T));
        }

        /// <summary>
        /// Subscribers get this manager as sender, not the SqlConnection, because
        /// OnConnectionStateChange raises the event again.
        /// </summary>
        public event EventHandler<StateChangeEventArgs> ConnectionStateChange
        {
            add { _connectionStateChanged += value; }
            remove { _connectionStateChanged -= value; }
        }

        public event EventHandler ConnectionDisposed
        {
            add { _connectionDisposed += value; }
            remove { _connectionDisposed -= value; }
        }

        public SqlParameter OutputParameter(string parameterName, SqlDbType dbType)
        {
            return Parameter(ParameterDirection.Output, parameterName, dbType);
        }

        public SqlParameter OutputParameter(string parameterName, SqlDbType dbType, int size)
        {
            return Parameter(ParameterDirection.Output, parameterName, dbType, size);
        }

        public SqlParameter InputOutputParameter(string parameterName, object value)
        {
            return Parameter(ParameterDirection.InputOutput, parameterName, value);
        }

        public SqlParameter ReturnParameter()
        {
            return Parameter(ParameterDirection.ReturnValue, "@ReturnValue", null);
        }

        public SqlParameter Parameter(string parameterName, object value)
        {
            return Parameter(ParameterDirection.Input, parameterName, value);
        }

        public SqlParameter Parameter(string parameterName, SqlDbType dbType)
        {
            return Parameter(ParameterDirection.Input, parameterName, dbType);
        }

        public SqlParameter Parameter(ParameterDirection parameterDirection, string parameterName, SqlDbType dbType)
        {
            var param = new SqlParameter
            {
                ParameterName = parameterName,
                Direction = parameterDirection,
                SqlDbType = dbType
            };

            return param;
        }

        public SqlParameter Parameter(ParameterDirection parameterDirection, string parameterName, object value)
        {
            var param = new SqlParameter
            {
                ParameterName = parameterName,
                Direction = parameterDirection
            };

            if (value == null)
            {
                param.IsNullable = true;
            }

            param.Value = value ?? DBNull.Value;

            return param;
        }

        public SqlParameter Parameter(ParameterDirection parameterDirection, string parameterName, object value, SqlDbType dbType)
        {
            var param = new SqlParameter
            {
                ParameterName = parameterName,
                Direction = parameterDirection,
                SqlDbType = dbType
            };

            if (value == null)
            {
                param.IsNullable = true;
            }

            param.Value = value ?? DBNull.Value;

            return param;
        }

        public SqlParameter Parameter(string parameterName, object value, SqlDbType dbType)
        {
            return Parameter(ParameterDirection.Input, parameterName, value, dbType);
        }

        public SqlParameter Parameter(ParameterDirection parameterDirection,
            string parameterName, object value, SqlDbType dbType, int size)
        {
            var param = new SqlParameter
            {
                ParameterName = parameterName,
                Direction = parameterDirection,
                SqlDbType = dbType,
                Size = size
            };

            if (value == null)
            {
                param.IsNullable = true;
            }

            param.Value = value ?? DBNull.Value;

            return param;
        }

        public SqlParameter Parameter(string parameterName, object value, SqlDbType dbType, int size)
        {
            return Parameter(ParameterDirection.Input, parameterName, value, dbType, size);
        }

        /// <summary>
        /// Overloads with a source column bind the parameter to a DataTable column for data adapter
        /// updates; without a row version argument they read the Current version.
        /// </summary>
        public SqlParameter Parameter(string parameterName, SqlDbType dbType, int size, string sourceColumn)
        {
            SqlParameter param = Parameter(ParameterDirection.Input, parameterName, dbType, size);
            param.SourceColumn = sourceColumn;
            param.SourceVersion = DataRowVersion.Current;
            return param;
        }

        public SqlParameter Parameter(ParameterDirection parameterDirection, string parameterName, SqlDbType dbType, int size)
        {
            var param = new SqlParameter
            {
                ParameterName = parameterName,
                Direction = parameterDirection,
                SqlDbType = dbType,
                Size = size
            };

            return param;
        }

        public SqlParameter Parameter(string parameterName, SqlDbType dbType, string sourceColumn)
        {
            SqlParameter param = Parameter(ParameterDirection.Input, parameterName, dbType);
            param.SourceColumn = sourceColumn;
            param.SourceVersion = DataRowVersion.Current;
            return param;
        }

        public SqlParameter Parameter(string parameterName, SqlDbType dbType, int size, string sourceColumn, DataRowVersion dataRowVersion)
        {
            SqlParameter param = Parameter(ParameterDirection.Input, parameterName, dbType, size);
            param.SourceColumn = sourceColumn;
            param.SourceVersion = dataRowVersion;
            return param;
        }

        public SqlParameter Parameter(string parameterName, SqlDbType dbType, string sourceColumn, DataRowVersion dataRowVersion)
        {
            SqlParameter param = Parameter(ParameterDirection.Input, parameterName, dbType);
            param.SourceColumn = sourceColumn;
            param.SourceVersion = dataRowVersion;
            return param;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds the command on the manager's connection from the stored settings, adds explicit
        /// parameters and, for stored procedures with bare values, the derived parameters with
        /// those values, then opens the connection last if it is closed.
        /// </summary>
        private SqlCommand GetCommand()
        {
            GetConnection();

            SqlCommand command = _connection.CreateCommand();
            command.CommandText = _commandText;
            command.CommandType = _commandType;
            command.CommandTimeout = _commandTimeout;

            if (_parameters != null)
            {
                // A SqlParameter belongs to one collection at a time, so the command that last took
                // the explicit parameters gives them back first.
                if (_parametersCommand != null) _parametersCommand.Parameters.Clear();
                Array.ForEach(_parameters, parameter => command.Parameters.Add(parameter));
                _parametersCommand = command;
            }

            // Bare values are used only for stored procedures, because the parameter list is
            // derived from the procedure.
            if (_commandType == CommandType.StoredProcedure && _parameterValues != null)
            {
                // Parameters are derived from the server the first time a procedure runs on a
                // connection string; later runs get clones from the cache.
                if (DbParameterCache.AreParametersCached(_commandText, _connectionString))
                {
                    DbParameterCache.AssignCachedParameters(command, _connectionString);
                }
                else
                {
                    Array.ForEach(DeriveParameters(), parameter => command.Parameters.Add(parameter));
                    DbParameterCache.CacheParameters(command, _connectionString);
                }

                // A procedure without parameters gets none of the values.
                if (command.Parameters.Count > 0)
                {
                    AssignParameterValues(command, _parameterValues);
                }
            }

            // Opening happens after derivation, which may have closed the connection again; a
            // shared connection that is already open is neither reopened nor enlisted a second
            // time.
            if (_connection.State == ConnectionState.Closed)
            {
                command.Connection.Open();
                if (Transaction.Current != null)
                {
                    // A connection opened inside an ambient transaction is enlisted in it right
                    // after opening.
                    command.Connection.EnlistTransaction(Transaction.Current);
                }
            }

            return command;
        }

        /// <summary>
        /// Creates the connection once per manager; later runs reuse it even if Dispose has closed
        /// it in the meantime.
        /// </summary>
        private void GetConnection()
        {
            if(_connection != null) return;

            // Without an ambient transaction the connection belongs to this manager alone.
            if (Transaction.Current == null)
            {
                _connection = new SqlConnection(_connectionString);
                _connection.StateChange += OnConnectionStateChange;
                _connection.Disposed += OnConnectionDisposed;
                return;
            }

            // Inside a transaction, connections are kept in a dictionary in the thread's named
            // data slot, keyed by connection string, so managers on this thread share one
            // connection per database.
            var dictLocalSlot = Thread.GetNamedDataSlot("ConnectionDictionary");
            var dict = (SynchronizedDictionary<string, SqlConnection>)Thread.GetData(dictLocalSlot);
            if (null == dict)
            {
                dict = new SynchronizedDictionary<string, SqlConnection>();
                Thread.SetData(dictLocalSlot, dict);
            }

            if (dict.ContainsKey(_connectionString))
            {
                _connection = dict[_connectionString];
            }
            else
            {
                _connection = new SqlConnection(_connectionString);
                _connection.StateChange += OnConnectionStateChange;
                _connection.Disposed += OnConnectionDisposed;
                dict.Add(_connectionString, _connection);

                if (Transaction.Current != null)
                {
                    // Only the manager that creates the shared connection hooks the completion
                    // handler, so it is registered once per connection string.
                    Transaction.Current.TransactionCompleted += OnTransactionCompleted;
                }
            }
        }


        /// <summary>
        /// Closes and disposes every open connection in the dictionary found in the data slot of
        /// the thread it runs on, empties it and frees the slot.
        /// </summary>
        private static void OnTransactionCompleted(object sender, TransactionEventArgs e)
        {
            var dictLocalSlot = Thread.GetNamedDataSlot("ConnectionDictionary");
            var dict = (SynchronizedDictionary<string, SqlConnection>)Thread.GetData(dictLocalSlot);

            if (null != dict)
            {
                foreach (
                    SqlConnection connection in
                        dict.Values.Where(connection => connection != null && connection.State != ConnectionState.Closed))
                {
                    connection.Close();
                    connection.Dispose();
                }
                dict.Clear();
            }

            // Freeing the slot makes the next transaction on this thread start a new dictionary.
            Thread.FreeNamedDataSlot("ConnectionDictionary");
        }


        /// <summary>
        /// Queries the procedure's parameter metadata and turns each row into a SqlParameter with
        /// name, nullability, type, direction, size, precision and scale.
        /// </summary>
        private SqlParameter[] DeriveParameters()
        {
            var lst = new List<SqlParameter>();

            using (SqlCommand command = _connection.CreateCommand())
            {
                if (command.Connection.State == ConnectionState.Closed)
                {
                    command.Connection.Open();
                }

                // The procedure name is put in brackets with each "]" doubled, so a name a]b is
                // sent as [a]]b].
                command.CommandText = "sp_procedure_params_rowset[" + (_commandText ?? string.Empty).Replace("]", "]]") + "]";
                // Uses a fixed 60-second timeout, independent of CommandTimeout.
                command.CommandTimeout = 60;

                // Outside a transaction the metadata reader closes the connection when done;
                // inside one the connection has to stay open for the shared work.
                CommandBehavior behavior = Transaction.Current == null
                    ? CommandBehavior.CloseConnection
                    : CommandBehavior.Default;

                using (var dataReader = new DravoraDataReader(command.ExecuteReader(behavior), command, behavior))
                {
                    while (dataReader.Read())
                    {
                        SqlParameter param = command.CreateParameter();
                        param.ParameterName = dataReader.GetString("PARAMETER_NAME");

                        if (dataReader.GetBoolean("IS_NULLABLE"))
                        {
                            param.IsNullable = true;
                        }

                        param.SqlDbType = ToSqlDbType(dataReader.GetString("TYPE_NAME"));

                        // Codes 1 to 4 map to the four directions; any other code leaves the
                        // default direction of a new SqlParameter.
                        switch (dataReader.GetInt16("PARAMETER_TYPE"))
                        {
                            case 1:
                                param.Direction = ParameterDirection.Input;
                                break;
                            case 2:
                                param.Direction = ParameterDirection.Output;
                                break;
                            case 3:
                                param.Direction = ParameterDirection.InputOutput;
                                break;
                            case 4:
                                param.Direction = ParameterDirection.ReturnValue;
                                break;
                        }

                        // Each size, precision and scale value is set only when the metadata
                        // column is not NULL.
                        if (!dataReader.IsDBNull("CHARACTER_MAXIMUM_LENGTH"))
                        {
                            param.Size = dataReader.GetInt32("CHARACTER_MAXIMUM_LENGTH");
                        }

                        if (!dataReader.IsDBNull("NUMERIC_PRECISION"))
                        {
                            param.Precision = Convert.ToByte(dataReader.GetInt16("NUMERIC_PRECISION"));
                        }

                        if (!dataReader.IsDBNull("NUMERIC_SCALE"))
                        {
                            param.Scale = (byte)dataReader.GetInt16("NUMERIC_SCALE");
                        }

                        lst.Add(param);
                    }
                }
            }

            return lst.ToArray();
        }

        /// <summary>
        /// Assigns values by position starting at the second parameter, so the first derived
        /// parameter gets no value, and a null value becomes DBNull.
        /// </summary>
        private static void AssignParameterValues(SqlCommand command, params object[] parameterValues)
        {
            // The bound is the smaller of parameter count minus one and value count: with 4
            // parameters and 2 values it is 2, so parameters 1 and 2 get values 0 and 1; with 3
            // parameters and 5 values it is 2, and the last three values are dropped.
            int upperBound = command.Parameters.Count - 1 < parameterValues.Length
                ? command.Parameters.Count - 1
                : parameterValues.Length;

            for (int i = 1; i <= upperBound; i++)
            {
                command.Parameters[i].Value = parameterValues[i - 1] ?? DBNull.Value;
            }
        }

        /// <summary>
        /// Matching is case-insensitive, so "NVARCHAR" gives NVarChar; numeric maps to Decimal like
        /// decimal.
        /// </summary>
        private static SqlDbType ToSqlDbType(string name)
        {
            switch (name.ToLower())
            {
                case "varchar":
                    return SqlDbType.VarChar;
                case "nvarchar":
                    return SqlDbType.NVarChar;
                case "int":
                    return SqlDbType.Int;
                case "uniqueidentifier":
                    return SqlDbType.UniqueIdentifier;
                case "datetime":
                    return SqlDbType.DateTime;
                case "bigint":
                    return SqlDbType.BigInt;
                case "binary":
                    return SqlDbType.Binary;
                case "bit":
                    return SqlDbType.Bit;
                case "char":
                    return SqlDbType.Char;
                case "decimal":
                    return SqlDbType.Decimal;
                case "float":
                    return SqlDbType.Float;
                case "image":
                    return SqlDbType.Image;
                case "money":
                    return SqlDbType.Money;
                case "nchar":
                    return SqlDbType.NChar;
                case "ntext":
                    return SqlDbType.NText;
                case "numeric":
                    return SqlDbType.Decimal;
                case "real":
                    return SqlDbType.Real;
                case "smalldatetime":
                    return SqlDbType.SmallDateTime;
                case "smallint":
                    return SqlDbType.SmallInt;
                case "smallmoney":
                    return SqlDbType.SmallMoney;
                case "sql_variant":
                    return SqlDbType.Variant;
                case "text":
                    return SqlDbType.Text;
                case "timestamp":
                    return SqlDbType.Timestamp;
                case "tinyint":
                    return SqlDbType.TinyInt;
                case "varbinary":
                    return SqlDbType.VarBinary;
                // Any type name not listed, such as date, is treated as VarChar.
                default:
                    return SqlDbType.VarChar;
            }
        }

        #endregion

        #region IDisposable methods

        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // The connection is closed only when the last run asked for it, it is still open,
                // and no ambient transaction is shared on it; in all other cases it stays open.
                if (_closeConnection && _connection != null && _connection.State == ConnectionState.Open)
                {
                    if (null == Transaction.Current)
                    {
                        _connection.Close();
                        _connection.Dispose();
                        _connection = null;
                    }
                }
            }

            _disposed = true;
        }

        public void Dispose() { Dispose(true); }

        #endregion

        /// <summary>
        /// Both handlers raise this manager's events with the manager as sender.
        /// </summary>
        private void OnConnectionStateChange(object sender, StateChangeEventArgs e)
        {
            EventHelper.Raise(_connectionStateChanged, this, e);
        }
        private void OnConnectionDisposed(object sender, EventArgs e)
        {
            EventHelper.Raise(_connectionDisposed, this, e);
        } 
    }
}
