using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Transactions;
using System.Xml;
using Xunit;

namespace Dravora.Data.Tests
{
    /// <summary>
    /// Each job of the library through DbManager, against the stand-in.
    /// </summary>
    public class JobTests : StandInTests
    {
        /// <summary>
        /// Creates a table of Id, Name, Price and Added and fills it through one manager with rows
        /// numbered from 1. Row i costs i times 1.25, so row 3 costs 3.75, and only row 2 has a
        /// null Name and Price, which the tests use for their null paths. The day of Added is i, so
        /// more than 31 rows would make the DateTime constructor throw. The table name goes into
        /// the SQL as it stands.
        /// </summary>
        private static void CreateItems(string table, int rows)
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE " + table + " (Id int, Name nvarchar(50), Price decimal(10,2), Added datetime)").ExecuteNonQuery();
                for (int i = 1; i <= rows; i++)
                {
                    db.SetCommand(CommandType.Text, "INSERT INTO " + table + " VALUES (@id, @name, @price, @added)", db.Parameter("@id", i),
                        db.Parameter("@name", i == 2 ? null : "item " + i), db.Parameter("@price", i == 2 ? (object)null : i * 1.25m),
                        db.Parameter("@added", new DateTime(2026, 1, i, 10, 30, 0))).ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void EncryptedConnectionString()
        {
            // With decrypt set, the manager must turn the "Encrypted" entry into a working
            // connection string, and a single scalar round trip shows that it did.
            using (var db = new DbManager("Encrypted", decrypt: true))
            {
                Assert.Equal(7, db.SetCommand("SELECT 7").ExecuteScalar<int>());
            }
        }

        [Fact]
        public void TextCommands()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE Notes (Id int, Body nvarchar(50))").ExecuteNonQuery();
                // The first row's Body goes out as a null parameter value and is stored as NULL,
                // which the lookup of Id 11 below relies on.
                Assert.Equal(1, db.SetCommand(CommandType.Text, "INSERT INTO Notes VALUES (@id, @body)", db.Parameter("@id", 1), db.Parameter("@body", null)).ExecuteNonQuery());
                Assert.Equal(1, db.SetCommand(CommandType.Text, "INSERT INTO Notes VALUES (@id, @body)", db.Parameter("@id", 2), db.Parameter("@body", "two")).ExecuteNonQuery());
                // Both rows change, so the count is 2 and the Ids become 11 and 12.
                Assert.Equal(2, db.SetCommand(CommandType.Text, "UPDATE Notes SET Id = Id + @step", db.Parameter("@step", 10)).ExecuteNonQuery());
                // The untyped ExecuteScalar returns whatever the reader holds, and COUNT(*)
                // arrives as a long, so the expected value must be 2L; a boxed int 2 would not be
                // equal.
                Assert.Equal(2L, db.SetCommand("SELECT COUNT(*) FROM Notes").ExecuteScalar());
                Assert.Equal("two", db.SetCommand(CommandType.Text, "SELECT Body FROM Notes WHERE Id = @id", db.Parameter("@id", 12)).ExecuteScalar<string>());
                // Id 11 is the row whose Body is NULL, and ExecuteScalar<int> turns that null into
                // 0, just as it does when no row comes back at all.
                Assert.Equal(0, db.SetCommand(CommandType.Text, "SELECT Body FROM Notes WHERE Id = @id", db.Parameter("@id", 11)).ExecuteScalar<int>());
                Assert.Equal(0, db.SetCommand("SELECT Id FROM Notes WHERE Id > 50").ExecuteScalar<int>());
            }
        }

        [Fact]
        public void ReadingRows()
        {
            CreateItems("ReadItems", 2);
            using (var db = new DbManager())
            {
                using (var reader = db.SetCommand("SELECT Id, Name, Price, Added FROM ReadItems ORDER BY Id").ExecuteReader())
                {
                    // Rows arrive in Id order: row 1 carries every value, and row 2 carries the
                    // nulls that CreateItems wrote.
                    Assert.True(reader.Read());
                    Assert.Equal(1, reader.GetInt32("Id"));
                    Assert.Equal("item 1", reader.GetString("Name"));
                    Assert.Equal(1.25m, reader.GetNullableDecimal("Price"));
                    Assert.Equal(new DateTime(2026, 1, 1, 10, 30, 0), reader.GetNullableDateTime("Added"));
                    Assert.True(reader.Read());
                    // The by-name IsDBNull and the nullable getters report row 2's null Name and
                    // Price as null values.
                    Assert.True(reader.IsDBNull("Name"));
                    Assert.Null(reader.GetNullableString("Name"));
                    Assert.Null(reader.GetNullableDecimal("Price"));
                    Assert.False(reader.Read());
                }

                // The same manager runs a second command once the reader is disposed, and the
                // table holds both rows.
                DataTable table = db.SetCommand("SELECT Id, Name FROM ReadItems").ExecuteDataTable();
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("item 1", table.Rows[0]["Name"]);
            }
        }

        [Fact]
        public void RowsToObjects()
        {
            CreateItems("MapItems", 3);
            var states = new List<ConnectionState>();
            using (var db = new DbManager())
            {
                // Records every state the manager's connection passes through, so the last entry
                // shows what Dispose left behind.
                db.ConnectionStateChange += (sender, e) => states.Add(e.CurrentState);
                // ExecuteList builds one Item per row through Item.Map, which reads Id, Name and
                // Price by name, so the SELECT must supply those three columns.
                IList<Item> items = db.SetCommand("SELECT Id, Name, Price FROM MapItems ORDER BY Id").ExecuteList<Item>();
                Assert.Equal(new[] { 1, 2, 3 }, items.Select(item => item.Id));
                // Third row: 3 × 1.25 = 3.75.
                Assert.Equal(3.75m, items[2].Price);
                // ExecuteObject maps only the first row, so descending order makes that row 3.
                Assert.Equal("item 3", db.SetCommand("SELECT Id, Name, Price FROM MapItems ORDER BY Id DESC").ExecuteObject<Item>().Name);
                Assert.Null(db.SetCommand("SELECT Id, Name, Price FROM MapItems WHERE Id > 5").ExecuteObject<Item>());
                // An empty result gives null from ExecuteList, not an empty list, just as
                // ExecuteObject does.
                Assert.Null(db.SetCommand("SELECT Id, Name, Price FROM MapItems WHERE Id > 5").ExecuteList<Item>());
            }

            // Disposing the manager closes the connection that the readers left open.
            Assert.Equal(ConnectionState.Closed, states.Last());
        }

        [Fact]
        public void StoredProcedureWithExplicitParameters()
        {
            using (var db = new DbManager())
            {
                // The body sets both pure output parameters, adds 1 to the input-output counter
                // and returns @value + 100. With @value 5 that yields 10, "v5", 42 and 105.
                db.SetCommand("CREATE PROCEDURE Doubler @value int, @doubled int OUTPUT, @counter int OUTPUT, @label nvarchar(20) OUTPUT AS " +
                    "SET @doubled = @value * 2; SET @counter = @counter + 1; SET @label = 'v' || @value; RETURN @value + 100").ExecuteNonQuery();
                // Kept in a variable because its value is read back after each run.
                SqlParameter counter = db.InputOutputParameter("@counter", 41);
                db.SetSpCommand("Doubler", db.Parameter("@value", 5), db.OutputParameter("@doubled", SqlDbType.Int), counter,
                    db.OutputParameter("@label", SqlDbType.NVarChar, 20), db.ReturnParameter()).ExecuteNonQuery();

                // OutputValues holds only the pure output parameters, in the order they were
                // given. It does not include the input-output counter or the return value.
                Assert.Equal(new object[] { 10, "v5" }, db.OutputValues);
                Assert.Equal(42, counter.Value);
                // ReturnParameter picks up the RETURN value: 5 + 100 = 105.
                Assert.Equal(105, db.ReturnValue);

                // The same command runs again with the same parameters.
                db.ExecuteNonQuery();
                // Rerunning sends the counter's current value of 42 as input, so it comes back as
                // 43.
                Assert.Equal(43, counter.Value);
            }
        }

        [Fact]
        public void StoredProcedureWithPositionalValues()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE Orders (Id int, Amount decimal(10,2))").ExecuteNonQuery();
                // The procedure returns @id and fills @total with the sum of every Amount in
                // Orders, so each call's total includes the earlier rows.
                db.SetCommand("CREATE PROCEDURE AddOrder @id int, @amount decimal(10,2), @total decimal(12,2) OUTPUT AS " +
                    "INSERT INTO Orders VALUES (@id, @amount); SET @total = (SELECT SUM(Amount) FROM Orders); RETURN @id").ExecuteNonQuery();
                // The cache lives on the type and is looked up by procedure name and connection
                // string. For AddOrder it must still be empty when this point is reached.
                Assert.False(DbParameterCache.AreParametersCached("AddOrder", new DbConnectionString("Main")));

                // Only the two inputs are given, by position. The manager works out the full
                // parameter list, @total included, and caches it, as the next assertion shows.
                db.SetSpCommand("AddOrder", 1, 2.5m).ExecuteNonQuery();
                Assert.True(DbParameterCache.AreParametersCached("AddOrder", new DbConnectionString("Main")));
                // Total after one order: 2.5.
                Assert.Equal(new object[] { 2.5m }, db.OutputValues);

                // The second call takes its parameters from the cache.
                db.SetSpCommand("AddOrder", 2, 4m).ExecuteNonQuery();
                // 2.5 + 4 = 6.5, and the return value is the second call's @id.
                Assert.Equal(new object[] { 6.5m }, db.OutputValues);
                Assert.Equal(2, db.ReturnValue);
            }
        }

        [Fact]
        public void XmlResults()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE Documents (Doc xml)").ExecuteNonQuery();
                // The document goes into the xml column as a plain string parameter.
                db.SetCommand(CommandType.Text, "INSERT INTO Documents VALUES (@doc)", db.Parameter("@doc", "<order id=\"7\"><line>pen</line></order>")).ExecuteNonQuery();
                // ExecuteXmlReader hands back the column's xml as an XmlReader, which
                // XmlDocument.Load then reads whole.
                using (XmlReader reader = db.SetCommand("SELECT Doc FROM Documents").ExecuteXmlReader())
                {
                    var document = new XmlDocument();
                    document.Load(reader);
                    Assert.Equal("pen", document.SelectSingleNode("/order[@id='7']/line").InnerText);
                }
            }
        }

        [Fact]
        public void AsynchronousCommands()
        {
            CreateItems("AsyncItems", 2);
            // The recording context runs posted callbacks inline and counts them, which lets the
            // test see that the completion callback went through the captured context.
            var context = new RecordingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var called = new ManualResetEventSlim();
                using (var db = new DbManager())
                {
                    var states = new List<ConnectionState>();
                    db.ConnectionStateChange += (sender, e) => states.Add(e.CurrentState);
                    // Deletes row 2. The callback only sets the event; the row count comes from
                    // the static EndExecuteNonQuery, which takes the IAsyncResult.
                    IAsyncResult ar = db.SetCommand(CommandType.Text, "DELETE FROM AsyncItems WHERE Id = @id", db.Parameter("@id", 2)).BeginExecuteNonQuery(result => called.Set());
                    Assert.Equal(1, DbManager.EndExecuteNonQuery(ar));
                    // The connection is already closed by the time EndExecuteNonQuery returns.
                    Assert.Equal(ConnectionState.Closed, states.Last());
                    // Waiting for the event before reading Posts keeps the count from racing the
                    // callback; exactly one post is expected.
                    Assert.True(called.Wait(5000));
                    Assert.Equal(1, context.Posts);
                }

                using (var db = new DbManager())
                {
                    // The command is set once, and each Begin call below reruns it. After the
                    // delete only row 1 remains, so Single succeeds.
                    db.SetCommand("SELECT Id, Name, Price FROM AsyncItems");
                    // Each static End method turns the reader begun by BeginExecuteReader into a
                    // different result: a list, one object, or the reader itself.
                    Assert.Equal(1, DbManager.EndExecuteList<Item>(db.BeginExecuteReader()).Single().Id);
                    Assert.Equal("item 1", DbManager.EndExecuteObject<Item>(db.BeginExecuteReader()).Name);
                    using (var reader = DbManager.EndExecuteReader(db.BeginExecuteReader()))
                    {
                        Assert.True(reader.Read());
                        Assert.Equal(1, reader.GetInt32("Id"));
                    }
                }
            }
            finally
            {
                // Clears the context so that later tests on this thread do not post through the
                // recording one.
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        [Fact]
        public void CancelStopsARunningCommand()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE Counted (X int)").ExecuteNonQuery();
                // The recursive query would insert up to a billion rows, so it is still running
                // when Cancel is called.
                IAsyncResult ar = db.SetCommand("WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 1000000000) " +
                    "INSERT INTO Counted SELECT x FROM c").BeginExecuteNonQuery();
                // Cancel takes the IAsyncResult, and the operation's wait handle must then signal
                // within ten seconds.
                DbManager.Cancel(ar);
                Assert.True(ar.AsyncWaitHandle.WaitOne(10000));
            }

            // The cancelled insert no longer holds the database.
            using (var db = new DbManager())
            {
                // The short timeout makes this insert fail instead of waiting long if the
                // cancelled statement still held the database.
                db.CommandTimeout = 5;
                db.SetCommand("INSERT INTO Counted VALUES (0)").ExecuteNonQuery();
                // Exactly one row, the 0 just added, so no row from the cancelled insert stayed.
                Assert.Equal(1, db.SetCommand("SELECT COUNT(*) FROM Counted").ExecuteScalar<int>());
            }
        }

        [Fact]
        public void AmbientTransactions()
        {
            using (var db = new DbManager())
            {
                db.SetCommand("CREATE TABLE Ledger (Amount int)").ExecuteNonQuery();
            }

            var states = new List<ConnectionState>();
            using (var scope = new TransactionScope())
            {
                using (var first = new DbManager())
                {
                    first.ConnectionStateChange += (sender, e) => states.Add(e.CurrentState);
                    first.SetCommand(CommandType.Text, "INSERT INTO Ledger VALUES (@amount)", first.Parameter("@amount", 5)).ExecuteNonQuery();
                }

                using (var second = new DbManager())
                {
                    // The same connection sees the first manager's uncommitted row.
                    Assert.Equal(1, second.SetCommand("SELECT COUNT(*) FROM Ledger").ExecuteScalar<int>());
                }

                scope.Complete();
            }

            // The first manager's handler saw a single Open and a single Closed across the whole
            // scope, even though a second manager ran inside it.
            Assert.Equal(new[] { ConnectionState.Open, ConnectionState.Closed }, states);

            // This scope is never completed, so disposing it rolls back the insert of 7.
            using (new TransactionScope())
            using (var db = new DbManager())
            {
                db.SetCommand("INSERT INTO Ledger VALUES (7)").ExecuteNonQuery();
            }

            using (var db = new DbManager())
            {
                // Only the committed 5 remains.
                Assert.Equal(5, db.SetCommand("SELECT SUM(Amount) FROM Ledger").ExecuteScalar<int>());
            }
        }

        [Fact]
        public void ConnectionEvents()
        {
            var seen = new List<string>();
            var db = new DbManager();
            // Both handlers record whether the sender is the manager itself rather than its
            // connection.
            db.ConnectionStateChange += (sender, e) => seen.Add((sender == db) + " " + e.CurrentState);
            db.ConnectionDisposed += (sender, e) => seen.Add((sender == db) + " Disposed");
            db.SetCommand("SELECT 1").ExecuteScalar();
            db.Dispose();

            // One scalar opens and closes the connection once, and Dispose then raises the
            // disposed event last.
            Assert.Equal(new[] { "True Open", "True Closed", "True Disposed" }, seen);
        }

        [Fact]
        public void SqlErrorReachesTheCaller()
        {
            using (var db = new DbManager())
            {
                // A failing statement reaches the caller as a SqlException whose message names the
                // missing table.
                var error = Assert.Throws<SqlException>(() => db.SetCommand("SELECT Missing FROM NoSuchTable").ExecuteScalar());
                Assert.Contains("NoSuchTable", error.Message);
            }
        }

        /// <summary>
        /// Runs posted callbacks at once and counts them.
        /// </summary>
        private sealed class RecordingContext : SynchronizationContext
        {
            /// <summary>
            /// Updated through Interlocked because a post can come from a thread other than the
            /// test's.
            /// </summary>
            public int Posts;

            /// <summary>
            /// Runs the callback at once on the posting thread instead of queuing it, so it has
            /// finished by the time Post returns.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref Posts);
                d(state);
            }
        }
    }
}
