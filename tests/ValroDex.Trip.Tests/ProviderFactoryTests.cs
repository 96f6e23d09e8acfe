/*
 * Tests the TripSql ADO.NET provider through DbProviderFactories and the generic Db* base types,
 * against the server shared by the "TripServer" fixture. One test finds the factory by its
 * invariant name and uses the objects it creates together: connection, command, parameter, adapter
 * and command builder. Another fills a DataTable and saves an update, a delete and an insert, then
 * checks them from a second connection. The last commits and rolls back transactions while a
 * second connection counts the rows. Tables here take an f_ prefix, separate from the q_ tables in
 * ProviderTests on the same server.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using ValroDex.Trip.Ado.Sql;
using Xunit;

namespace ValroDex.Trip.Tests
{
    /// <summary>
    /// xUnit gives every class in the "TripServer" collection the same TripServerFixture instance
    /// and does not run those classes in parallel with each other.
    /// </summary>
    [Collection("TripServer")]
    public class ProviderFactoryTests
    {
        readonly TripServerFixture m_server;

        public ProviderFactoryTests(TripServerFixture server)
        {
            m_server = server;
        }

        /// <summary>
        /// The row count is discarded; only statements that must succeed go through here.
        /// </summary>
        static void Execute(DbConnection connection, string sql)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        [Fact]
        public void TheFactoryFoundByItsInvariantNameMakesWorkingObjects()
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory("ValroDex.Trip.Ado.Sql");
            // The lookup must return the singleton Instance, not a new factory object.
            Assert.Same(TripSqlProviderFactory.Instance, factory);

            DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
            builder.ConnectionString = m_server.ConnectionString();
            using (DbConnection connection = factory.CreateConnection())
            {
                // The connection string goes through the factory's builder and back before it is
                // used, so the builder has to keep it intact.
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                Execute(connection, "CREATE TABLE f_items (id INTEGER PRIMARY KEY, s VARCHAR(10))");

                // A command made by the factory has no connection until one is assigned. The
                // parameter is named "s" without "@" and still fills the @s marker.
                DbCommand insert = factory.CreateCommand();
                insert.Connection = connection;
                insert.CommandText = "INSERT INTO f_items VALUES (1, @s)";
                DbParameter parameter = factory.CreateParameter();
                parameter.ParameterName = "s";
                parameter.Value = "one";
                insert.Parameters.Add(parameter);
                Assert.Equal(1, insert.ExecuteNonQuery());

                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = "SELECT id, s FROM f_items";
                DbCommandBuilder commandBuilder = factory.CreateCommandBuilder();
                commandBuilder.DataAdapter = adapter;
                // The builder derives the insert from the adapter's SelectCommand, so it must name
                // the same table.
                Assert.StartsWith("INSERT INTO f_items", commandBuilder.GetInsertCommand().CommandText);
                DataTable table = new DataTable();
                adapter.Fill(table);
                Assert.Equal("one", table.Rows.Cast<DataRow>().Single()["s"]);
            }
        }

        [Fact]
        public void TheAdapterFillsAndTheCommandBuilderSavesChanges()
        {
            // The block size of 2 is smaller than the 3 rows, so Fill reads past the first block.
            using (TripSqlConnection connection = m_server.Open(blockSize: 2))
            {
                Execute(connection, "CREATE TABLE f_adapter (id INTEGER PRIMARY KEY, n NUMERIC, s VARCHAR(20), d DATE)");
                Execute(connection, "INSERT INTO f_adapter VALUES (1, 1.5, 'one', NULL), (2, 2.5, 'two', NULL), (3, 3.5, 'three', NULL)");
                TripSqlDataAdapter adapter = new TripSqlDataAdapter("SELECT id, n, s, d FROM f_adapter", connection);
                // The constructor attaches the builder to the adapter, which lets Update generate
                // its commands; the builder itself does not need to be kept.
                new TripSqlCommandBuilder(adapter);
                DataTable table = new DataTable();
                adapter.Fill(table);

                // NUMERIC comes back as double and DATE as DateTime.
                Assert.Equal(new[] { typeof(int), typeof(double), typeof(string), typeof(DateTime) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
                Assert.Equal(3, table.Rows.Count);
                table.Rows[0]["s"] = "uno";
                table.Rows[0]["d"] = new DateTime(2026, 5, 6);
                table.Rows[1].Delete();
                table.Rows.Add(4, 4.5, "four", new DateTime(2026, 7, 8));
                // Three changes are saved: row 1 modified, row 2 deleted and row 4 added.
                Assert.Equal(3, adapter.Update(table));
            }
            using (TripSqlConnection other = m_server.Open())
            {
                DataTable saved = new DataTable();
                new TripSqlDataAdapter("SELECT id, n, s, d FROM f_adapter ORDER BY id", other) { MissingSchemaAction = MissingSchemaAction.AddWithKey }.Fill(saved);
                // Row 2 is gone, and a NULL date prints as an empty string, so the middle row ends
                // with a trailing space.
                Assert.Equal(new[] { "1 1.5 uno 2026-05-06", "3 3.5 three ", "4 4.5 four 2026-07-08" },
                    saved.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2] + " " + (r[3] is DateTime ? ((DateTime)r[3]).ToString("yyyy-MM-dd") : "")));
            }
        }

        [Fact]
        public void TransactionsEndWithCommitOrRollback()
        {
            using (TripSqlConnection connection = m_server.Open())
            using (TripSqlConnection other = m_server.Open())
            {
                Execute(connection, "CREATE TABLE f_tx (id INTEGER)");
                // Counting from a second connection shows only what has been committed.
                DbCommand count = other.CreateCommand();
                count.CommandText = "SELECT COUNT(*) FROM f_tx";

                DbTransaction tx = connection.BeginTransaction();
                Execute(connection, "INSERT INTO f_tx VALUES (1)");
                tx.Rollback();
                // ExecuteScalar returns a boxed int, so the count compares equal to the int 0.
                Assert.Equal(0, count.ExecuteScalar());

                tx = connection.BeginTransaction();
                Execute(connection, "INSERT INTO f_tx VALUES (2)");
                tx.Commit();
                Assert.Equal(1, count.ExecuteScalar());
                // A transaction that has already committed refuses to commit again.
                Assert.Throws<InvalidOperationException>(() => tx.Commit());
            }
        }
    }
}
