// Stand-in for SQL Server, not SQL Server itself: one client's session, its requests run on
// SQLite.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads the client's messages, answers PRELOGIN and LOGIN7, and runs SQL batches, RPC
    /// requests and transaction manager requests on the session's SQLite connection. A request
    /// runs while the next message is read, so that an attention can interrupt it.
    /// </summary>
    internal sealed class TdsSession
    {
        private const byte SqlBatch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login = 16, PreLogin = 18;
        private const int PacketSize = 4096;

        // Procedures created by any session, by name.
        private static readonly ConcurrentDictionary<string, Procedure> Procedures = new ConcurrentDictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private static long _lastTransaction;

        private static readonly Regex ParamsRowset = new Regex(@"^\s*sp_procedure_params_rowset\[(.*)\]\s*$", RegexOptions.Singleline);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Declaration = new Regex(@"(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(\s+OUT(?:PUT)?\b)?", RegexOptions.IgnoreCase);
        private static readonly Regex Assignment = new Regex(@"^SET\s+(@\w+)\s*=\s*(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Return = new Regex(@"^RETURN\b\s*(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex TypeParts = new Regex(@"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");

        private static readonly byte[] PreLoginAnswer =
        {
            0, 0, 21, 0, 6, // VERSION
            1, 0, 27, 0, 1, // ENCRYPTION
            2, 0, 28, 0, 1, // INSTOPT
            4, 0, 29, 0, 1, // MARS
            0xFF,
            16, 0, 0, 0, 0, 0,
            2, // ENCRYPT_NOT_SUP
            0,
            0
        };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqliteConnection _database;
        private Task _running = Task.CompletedTask;
        private byte[] _transaction = new byte[0];

        private sealed class Procedure
        {
            public List<Match> Parameters;
            public string Body;
        }

        public TdsSession(TcpClient client, string database)
        {
            _client = client;
            _stream = client.GetStream();
            _database = new SqliteConnection(database);
        }

        public void Run()
        {
            using (_client)
            using (_database)
            {
                try
                {
                    _database.Open();
                    while (true)
                    {
                        byte type;
                        byte[] message = Receive(out type);

                        // An attention, or the client leaving, stops the running request: interrupted
                        // again until it ends, as a statement may start after one interrupt.
                        while ((message == null || type == Attention) && !_running.Wait(50))
                        {
                            SQLitePCL.raw.sqlite3_interrupt(_database.Handle);
                        }

                        _running.Wait();
                        if (message == null)
                        {
                            return;
                        }

                        switch (type)
                        {
                            case PreLogin:
                                Send(PreLoginAnswer);
                                break;
                            case Login:
                                // Any login gets a LOGINACK here, and no credentials are checked.
                                // SQL Server instead rejects a failed login with an error.
                                Send(Answer(w =>
                                {
                                    // The current database is always reported as master, whatever
                                    // database the login asks for, whereas SQL Server switches to
                                    // the requested database.
                                    w.EnvChange(1, TdsWriter.Prefixed("master"), TdsWriter.Prefixed("master"));
                                    w.EnvChange(7, TdsWriter.Prefixed(TdsWriter.Collation), new byte[] { 0 });
                                    w.LoginAck();
                                    // The packet size is fixed at 4096 here, whatever size the
                                    // login asks for. SQL Server answers with the size it
                                    // negotiated from the login's request.
                                    w.EnvChange(4, TdsWriter.Prefixed(PacketSize.ToString()), TdsWriter.Prefixed(PacketSize.ToString()));
                                }, TdsWriter.Done));
                                break;
                            case Attention:
                                Send(Answer(w => { }, TdsWriter.Done, TdsWriter.Attention));
                                break;
                            default:
                                _running = Task.Run(() => Send(Execute(type, message)));
                                break;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is AggregateException)
                {
                    // The client has gone.
                }
            }
        }

        #region Packets

        /// <summary>
        /// One message, put together from its packets; null when the client has gone.
        /// </summary>
        private byte[] Receive(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (_stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }

                var body = new byte[((header[2] << 8) | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
                type = header[0];
            }
            while ((header[1] & 1) == 0);

            return message.ToArray();
        }

        private void Send(byte[] message)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int size = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + size == message.Length;
                _stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id, 0 });
                _stream.Write(message, offset, size);
                offset += size;
                if (last)
                {
                    return;
                }
            }
        }

        private static byte[] Answer(Action<TdsWriter> tokens, byte done, int status = 0)
        {
            using (var w = new TdsWriter())
            {
                tokens(w);
                w.DoneToken(done, status, 0);
                return w.ToArray();
            }
        }

        #endregion

        #region Requests

        /// <summary>
        /// Any failure ends the answer with an ERROR token that carries its message.
        /// </summary>
        private byte[] Execute(byte type, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
            byte done = type == Rpc ? TdsWriter.DoneProc : TdsWriter.Done;
            var w = new TdsWriter();
            try
            {
                if (type == SqlBatch)
                {
                    Batch(Encoding.Unicode.GetString(message, (int)r.BaseStream.Position, message.Length - (int)r.BaseStream.Position), w);
                }
                else if (type == Rpc)
                {
                    Call(r, w);
                }
                else if (type == TransactionManager)
                {
                    Transaction(r.ReadUInt16(), w);
                }

                w.DoneToken(done, 0, 0);
            }
            catch (Exception e)
            {
                w.Error(e.Message);
                w.DoneToken(done, TdsWriter.Failed, 0);
            }

            return w.ToArray();
        }

        private void Batch(string sql, TdsWriter w)
        {
            Match match = ParamsRowset.Match(sql);
            if (match.Success)
            {
                ParameterRowset(Find(match.Groups[1].Value.Replace("]]", "]")), w);
                return;
            }

            match = CreateProcedure.Match(sql);
            if (match.Success)
            {
                // A procedure with an existing name is replaced without error, and procedures live
                // only in this process's memory. SQL Server refuses to create a procedure that
                // already exists and stores procedures in the database.
                Procedures[match.Groups[1].Value] = new Procedure
                {
                    Parameters = Declaration.Matches(match.Groups[2].Value).ToList(),
                    Body = match.Groups[3].Value
                };
                return;
            }

            // The batch text goes to SQLite unchanged, so SQLite's syntax and functions apply
            // rather than T-SQL's.
            Run(sql, null, w, TdsWriter.Done);
        }

        /// <summary>
        /// sp_executesql (procedure id 10) runs its statement with the parameters after @stmt and
        /// @params; any other name is a procedure created here. By-reference parameters come back
        /// under their names.
        /// </summary>
        private void Call(BinaryReader r, TdsWriter w)
        {
            int nameLength = r.ReadUInt16();
            string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16(); // option flags

            var names = new List<string>();
            var types = new List<string>();
            var output = new List<bool>();
            var values = new List<object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
                output.Add((r.ReadByte() & 1) != 0);
                string type;
                values.Add(ReadValue(r, out type));
                types.Add(type);
            }

            var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int first = name == "sp_executesql" ? 2 : 0;
            for (int i = first; i < names.Count; i++)
            {
                variables[names[i]] = values[i];
            }

            int status = 0;
            if (first == 2)
            {
                Run((string)values[0], variables, w, TdsWriter.DoneInProc);
            }
            else
            {
                Procedure procedure = Find(name);
                foreach (Match declared in procedure.Parameters.Where(p => !variables.ContainsKey(p.Groups[1].Value)))
                {
                    // A declared parameter that the caller left out becomes NULL here. SQL Server
                    // instead fails the call when a parameter without a default is missing.
                    variables[declared.Groups[1].Value] = DBNull.Value;
                }

                status = RunBody(procedure.Body, variables, w);
            }

            w.ReturnStatus(status);
            for (int i = first; i < names.Count; i++)
            {
                if (output[i])
                {
                    object value = variables[names[i]];
                    w.ReturnValue(i, Column.Describe(names[i], types[i], new[] { value }), value);
                }
            }
        }

        private static Procedure Find(string name)
        {
            Procedure procedure;
            if (!Procedures.TryGetValue(name, out procedure))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }

            return procedure;
        }

        /// <summary>
        /// Statements split at ';'. SET @x = expr and RETURN expr are evaluated by SQLite with the
        /// variables bound; any other statement runs on SQLite.
        /// </summary>
        private int RunBody(string body, Dictionary<string, object> variables, TdsWriter w)
        {
            // Only SET @x = expr and RETURN are handled here; any other statement, such as DECLARE
            // or IF, goes to SQLite, which does not accept T-SQL control-of-flow, whereas SQL
            // Server runs them.
            foreach (string statement in body.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                Match match = Assignment.Match(statement);
                if (match.Success)
                {
                    variables[match.Groups[1].Value] = Scalar(match.Groups[2].Value, variables);
                    continue;
                }

                match = Return.Match(statement);
                if (match.Success)
                {
                    return match.Groups[1].Value.Length == 0 ? 0 : Convert.ToInt32(Scalar(match.Groups[1].Value, variables));
                }

                Run(statement, variables, w, TdsWriter.DoneInProc);
            }

            return 0;
        }

        /// <summary>
        /// @RETURN_VALUE first, then each parameter in order: 1 for input, 2 for OUTPUT; length,
        /// precision and scale where the type has them.
        /// </summary>
        private static void ParameterRowset(Procedure procedure, TdsWriter w)
        {
            // Only seven of the columns that SQL Server's sp_procedure_params_rowset returns are
            // given here, and IS_NULLABLE is true for every parameter.
            string[] names = { "PARAMETER_NAME", "PARAMETER_TYPE", "IS_NULLABLE", "TYPE_NAME", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE" };
            string[] types = { "nvarchar", "smallint", "bit", "nvarchar", "int", "smallint", "smallint" };
            var rows = new List<object[]> { new object[] { "@RETURN_VALUE", 4, false, "int", null, null, null } };
            foreach (Match parameter in procedure.Parameters)
            {
                Match type = TypeParts.Match(parameter.Groups[2].Value);
                string typeName = type.Groups[1].Value.ToLowerInvariant();
                bool numeric = typeName == "decimal" || typeName == "numeric";
                string size = type.Groups[2].Value;
                object length = numeric || size.Length == 0 ? null : size.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : (object)int.Parse(size);
                rows.Add(new object[]
                {
                    parameter.Groups[1].Value, parameter.Groups[3].Success ? 2 : 1, true, typeName, length,
                    numeric ? (object)(size.Length == 0 ? 18 : int.Parse(size)) : null,
                    numeric ? (object)(type.Groups[3].Success ? int.Parse(type.Groups[3].Value) : 0) : null
                });
            }

            w.Result(names.Select((name, i) => Column.Describe(name, types[i], rows.Select(row => row[i]))).ToList(), rows, TdsWriter.Done);
        }

        /// <summary>
        /// Begin, commit and rollback of the session's SQLite transaction, each answered with the
        /// ENVCHANGE that carries the transaction descriptor.
        /// </summary>
        private void Transaction(int request, TdsWriter w)
        {
            byte[] none = { 0 };
            if (request == 5)
            {
                Run("BEGIN", null, w, TdsWriter.Done);
                _transaction = TdsWriter.Prefixed(BitConverter.GetBytes(Interlocked.Increment(ref _lastTransaction)));
                w.EnvChange(8, _transaction, none);
            }
            else if (request == 7 || request == 8)
            {
                Run(request == 7 ? "COMMIT" : "ROLLBACK", null, w, TdsWriter.Done);
                w.EnvChange((byte)(request == 7 ? 9 : 10), none, _transaction);
            }
        }

        #endregion

        #region SQLite

        /// <summary>
        /// Each result set goes out whole, with its row count; the rows that the statements
        /// changed follow in one DONE.
        /// </summary>
        private void Run(string sql, Dictionary<string, object> variables, TdsWriter w, byte done)
        {
            int changes = SQLitePCL.raw.sqlite3_total_changes(_database.Handle);
            using (SqliteCommand command = Command(sql, variables))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }

                    var rows = new List<object[]>();
                    string[] types = null;
                    while (reader.Read())
                    {
                        types = types ?? DataTypeNames(reader);
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }

                    types = types ?? DataTypeNames(reader);
                    w.Result(types.Select((type, i) => Column.Describe(reader.GetName(i), type, rows.Select(row => row[i]))).ToList(), rows, done);
                }
                while (reader.NextResult());

                // Counted from the connection's total, as SQLite repeats the last count for DDL.
                if (reader.RecordsAffected >= 0)
                {
                    w.DoneToken(done, TdsWriter.More | TdsWriter.Count, SQLitePCL.raw.sqlite3_total_changes(_database.Handle) - changes);
                }
            }
        }

        private object Scalar(string expression, Dictionary<string, object> variables)
        {
            using (SqliteCommand command = Command("SELECT " + expression, variables))
            {
                return command.ExecuteScalar();
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> variables)
        {
            SqliteCommand command = _database.CreateCommand();
            command.CommandText = sql;
            foreach (KeyValuePair<string, object> variable in variables ?? new Dictionary<string, object>())
            {
                // Decimals go as numbers, not as SQLite's text form, so that they compare as numbers.
                command.Parameters.AddWithValue(variable.Key, variable.Value is decimal ? (double)(decimal)variable.Value : variable.Value ?? DBNull.Value);
            }

            return command;
        }

        /// <summary>
        /// The declared type of each column; without one, the storage class of the current row.
        /// </summary>
        private static string[] DataTypeNames(SqliteDataReader reader)
        {
            return Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        }

        #endregion

        #region Parameter values

        /// <summary>
        /// A parameter's TYPE_INFO and value as SqlClient sends them; type is the SQL Server name.
        /// </summary>
        private static object ReadValue(BinaryReader r, out string type)
        {
            byte token = r.ReadByte();
            if (token == 0xE7 || token == 0xEF || token == 0xA7 || token == 0xAF || token == 0xA5 || token == 0xAD)
            {
                bool text = token != 0xA5 && token != 0xAD;
                int max = r.ReadUInt16();
                if (text)
                {
                    r.ReadBytes(5); // collation
                }

                type = text ? "nvarchar" : "varbinary";
                byte[] bytes = max == 0xFFFF ? ReadPlp(r) : ReadShort(r);
                if (bytes == null)
                {
                    return DBNull.Value;
                }

                return !text ? bytes : token == 0xE7 || token == 0xEF ? Encoding.Unicode.GetString(bytes) : (object)Encoding.Latin1.GetString(bytes);
            }

            int size = r.ReadByte();
            byte precision = 0, scale = 0;
            if (token == 0x6A || token == 0x6C)
            {
                precision = r.ReadByte();
                scale = r.ReadByte();
            }

            switch (token)
            {
                case 0x26:
                    type = size == 1 ? "tinyint" : size == 2 ? "smallint" : size == 4 ? "int" : "bigint";
                    break;
                case 0x68:
                    type = "bit";
                    break;
                case 0x6D:
                    type = "float";
                    break;
                case 0x6F:
                    type = "datetime";
                    break;
                case 0x24:
                    type = "uniqueidentifier";
                    break;
                case 0x6A:
                case 0x6C:
                case 0x6E:
                    type = "decimal";
                    break;
                default:
                    // Parameter types such as date, time or datetime2 are refused here, while SQL
                    // Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + token.ToString("X2") + " is not supported by the stand-in.");
            }

            int length = r.ReadByte();
            if (length == 0)
            {
                return DBNull.Value;
            }

            switch (type)
            {
                case "tinyint":
                    return r.ReadByte();
                case "smallint":
                    return r.ReadInt16();
                case "int":
                    return r.ReadInt32();
                case "bigint":
                    return r.ReadInt64();
                case "bit":
                    return r.ReadBoolean();
                case "float":
                    return length == 4 ? r.ReadSingle() : r.ReadDouble();
                case "datetime":
                    return length == 4 ? TdsWriter.Epoch.AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()) :
                        TdsWriter.Epoch.AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                case "uniqueidentifier":
                    return new Guid(r.ReadBytes(16));
            }

            if (token == 0x6E)
            {
                return (length == 4 ? r.ReadInt32() : ((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000m;
            }

            bool positive = r.ReadBoolean();
            var magnitude = new int[4];
            Buffer.BlockCopy(r.ReadBytes(length - 1), 0, magnitude, 0, length - 1);
            return new SqlDecimal(precision, scale, positive, magnitude).Value;
        }

        private static byte[] ReadShort(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        /// <summary>
        /// PLP: a total length (all ones for null), then chunks until one of length zero.
        /// </summary>
        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            var bytes = new MemoryStream();
            int chunk;
            while ((chunk = r.ReadInt32()) != 0)
            {
                bytes.Write(r.ReadBytes(chunk));
            }

            return bytes.ToArray();
        }

        #endregion
    }
}
