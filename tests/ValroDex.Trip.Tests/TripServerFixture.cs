/*
 * Runs one TRIP server process for a whole xUnit collection. The constructor starts it under mono
 * with port 0 and the scott/tiger account, then reads the bound port from its first output line.
 * Tests use that port to build connection strings or open connections, and Dispose kills the
 * process.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using ValroDex.Trip.Ado.Sql;
using Xunit;

namespace ValroDex.Trip.Tests
{
    /// <summary>
    /// The TRIP server stand-in, started on a free loopback port for the provider's tests.
    /// </summary>
    public sealed class TripServerFixture : IDisposable
    {
        readonly Process m_server;
        public readonly int Port;

        public TripServerFixture()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "TripServer.exe 0 scott tiger");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            m_server = Process.Start(info);
            string line = m_server.StandardOutput.ReadLine();
            Port = int.Parse(Regex.Match(line ?? "", @"127\.0\.0\.1:(\d+)").Groups[1].Value);
        }

        /// <summary>
        /// The password parameter lets tests try credentials other than those the server was
        /// started with.
        /// </summary>
        public string ConnectionString(int blockSize = 100, string password = "tiger")
        {
            return "Data Source=127.0.0.1;Port=" + Port + ";User ID=scott;Password=" + password + ";Block Size=" + blockSize;
        }

        public TripSqlConnection Open(int blockSize = 100)
        {
            TripSqlConnection connection = new TripSqlConnection(ConnectionString(blockSize));
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
            m_server.Kill();
        }
    }

    [CollectionDefinition("TripServer")]
    public class TripServerCollection : ICollectionFixture<TripServerFixture>
    {
    }
}
