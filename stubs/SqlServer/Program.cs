// Stand-in for SQL Server, not SQL Server itself: it speaks TDS 7.4 on 127.0.0.1 to
// System.Data.SqlClient and hands the SQL to SQLite.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Starts the listener: dotnet run --project stubs/SqlServer -- PORT (14330 by default).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves each client in its own TdsSession, all on one SQLite database that starts empty.
        /// </summary>
        public static void Start(int port)
        {
            string path = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + port + ".db");
            foreach (string suffix in new[] { "", "-wal", "-shm" })
            {
                File.Delete(path + suffix);
            }

            string database = "Data Source=" + path;
            using (var connection = new SqliteConnection(database))
            {
                connection.Open();
                // Readers then do not wait for a writer's transaction on another session.
                new SqliteCommand("PRAGMA journal_mode=WAL", connection).ExecuteNonQuery();
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new TdsSession(client, database).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
