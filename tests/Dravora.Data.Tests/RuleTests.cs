/*
 * Checks how DbConnectionString resolves names from configuration and how the nullable reader
 * getters behave, using an in-memory DataTable and no server.
 */
using System;
using System.Data;
using Xunit;

namespace Dravora.Data.Tests
{
    /// <summary>
    /// The rules that need no server.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void NamedConnectionStrings()
        {
            var reports = new DbConnectionString("Reports");
            Assert.Equal("Dravora.Reports", reports.Name); // the last entry ending with the name
            Assert.Equal("System.Data.SqlClient", reports.ProviderName);
            Assert.Equal("Data Source=reports", reports.ConnectionString);
            // The implicit conversion to string yields the connection string, not the name.
            string text = reports;
            Assert.Equal("Data Source=reports", text);
            // A longer name narrows the match to a different entry, which has its own provider.
            Assert.Equal("Legacy.Provider", new DbConnectionString("Legacy.Reports").ProviderName);

            // An empty name throws ArgumentNullException, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => new DbConnectionString(""));
        }

        [Fact]
        public void NullableGetters()
        {
            var table = new DataTable();
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Price", typeof(decimal));
            table.Columns.Add("When", typeof(DateTime));
            table.Rows.Add(3, "pen", 1.5m, new DateTime(2026, 2, 3));
            // The second row is all DBNull, so every nullable getter must return null for it.
            table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

            // The getters are extension methods on IDataReader, so a DataTable reader works
            // without a database.
            using (IDataReader reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.Equal(3, reader.GetNullableInt32("Count"));
                Assert.Equal("pen", reader.GetNullableString("Name"));
                Assert.Equal(1.5m, reader.GetNullableDecimal("Price"));
                Assert.Equal(new DateTime(2026, 2, 3), reader.GetNullableDateTime("When"));
                reader.Read();
                Assert.Null(reader.GetNullableInt32("Count"));
                Assert.Null(reader.GetNullableString("Name"));
                Assert.Null(reader.GetNullableDecimal("Price"));
                Assert.Null(reader.GetNullableDateTime("When"));
            }
        }
    }
}
