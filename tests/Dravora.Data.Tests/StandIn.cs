using System;
using System.Data;
using System.Data.SqlClient;
using Dravora.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravora.Data.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in this process once, on the port that the test config names.
    /// </summary>
    public abstract class StandInTests
    {
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            string dataSource = new SqlConnectionStringBuilder(new DbConnectionString("Dravora.Main")).DataSource;
            SqlServerStandIn.Program.Start(int.Parse(dataSource.Split(',')[1]));
            return true;
        });

        protected StandInTests()
        {
            Assert.True(Started.Value);
        }
    }

    /// <summary>
    /// A caller's class that fills itself from a row.
    /// </summary>
    public sealed class Item : IMapDravoraDataRecord
    {
        public int Id;
        public string Name;
        public decimal? Price;

        public void Map(IDataRecord record)
        {
            Id = record.GetInt32("Id");
            Name = record.GetNullableString("Name");
            Price = record.GetNullableDecimal("Price");
        }
    }
}
