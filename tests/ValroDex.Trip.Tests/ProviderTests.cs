/*
 * Tests TripSqlConnection, TripSqlCommand, TripSqlParameter and TripSqlDataReader directly,
 * against the fixture's shared server. Two tests use a small in-process TCP listener that sends a
 * prepared login answer, in one piece or cut short. Execute and Scalar wrap a TripSqlCommand for
 * the one-line statements. The tests cover connection state and login failure, typed reads and
 * schema across blocks, reader behaviours, NULL against empty text, row counts and server errors,
 * scalar results, parameter markers, culture-independent values, and long values read in pieces.
 * Each test creates its own q_ table.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValroDex.Trip.Ado;
using ValroDex.Trip.Ado.Sql;
using Xunit;

namespace ValroDex.Trip.Tests
{
    [Collection("TripServer")]
    public class ProviderTests
    {
        readonly TripServerFixture m_server;

        public ProviderTests(TripServerFixture server)
        {
            m_server = server;
        }

        /// <summary>
        /// Parameters are added in the order given. The result is ExecuteNonQuery's count: 0 for
        /// CREATE TABLE and the number of rows for INSERT, UPDATE and DELETE.
        /// </summary>
        static int Execute(TripSqlConnection connection, string sql, params TripSqlParameter[] parameters)
        {
            TripSqlCommand command = new TripSqlCommand(sql, connection);
            foreach (TripSqlParameter p in parameters)
                command.Parameters.Add(p);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first cell of the result, boxed.
        /// </summary>
        static object Scalar(TripSqlConnection connection, string sql)
        {
            return new TripSqlCommand(sql, connection).ExecuteScalar();
        }

        [Fact]
        public void OpensAndClosesASession()
        {
            TripSqlConnection connection = new TripSqlConnection(m_server.ConnectionString());
            connection.Open();
            Assert.Equal(ConnectionState.Open, connection.State);
            Assert.Equal(1, Scalar(connection, "SELECT 1"));
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
            // Running a command on a closed connection throws InvalidOperationException before
            // anything reaches the server.
            Assert.Throws<InvalidOperationException>(() => Scalar(connection, "SELECT 1"));
        }

        [Fact]
        public void AWrongPasswordFailsTheOpenWithTheServersMessage()
        {
            TripSqlConnection connection = new TripSqlConnection(m_server.ConnectionString(password: "wrong"));
            // The exception message carries the server's login text, and the connection stays
            // Closed after the failed Open.
            TripAdoException x = Assert.Throws<TripAdoException>(() => connection.Open());
            Assert.Contains("Login refused", x.Message);
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void ReadsRowsOfEveryTypeAcrossBlocks()
        {
            // Eight rows against a block size of 3, so reading them all crosses block boundaries.
            using (TripSqlConnection connection = m_server.Open(blockSize: 3))
            {
                Execute(connection, "CREATE TABLE q_rows (id INTEGER PRIMARY KEY, n NUMERIC, s VARCHAR(40), d DATE, t TIME)");
                // Each row i has id i, n = i + 0.5 and text "row i". Marking the t parameter as
                // DbType.Time matters only for its time of day, which is all that the read at the
                // end compares.
                for (int i = 1; i <= 8; i++)
                    Execute(connection, "INSERT INTO q_rows VALUES (@id, @n, @s, @d, @t)", new TripSqlParameter("id", i), new TripSqlParameter("n", i + 0.5),
                        new TripSqlParameter("s", "row " + i), new TripSqlParameter("d", new DateTime(2026, 1, i)), new TripSqlParameter("t", new DateTime(2026, 1, 1, 9, 30, i)) { DbType = DbType.Time });

                using (TripSqlDataReader reader = (TripSqlDataReader)new TripSqlCommand("SELECT id, n, s, d, t FROM q_rows ORDER BY id", connection).ExecuteReader())
                {
                    Assert.Equal(new[] { "id", "n", "s", "d", "t" }, new[] { reader.GetName(0), reader.GetName(1), reader.GetName(2), reader.GetName(3), reader.GetName(4) });
                    // Column lookup ignores case: "S" finds column s at ordinal 2.
                    Assert.Equal(2, reader.GetOrdinal("S"));
                    // TIME, like DATE, is read as DateTime.
                    Assert.Equal(new[] { typeof(int), typeof(double), typeof(string), typeof(DateTime), typeof(DateTime) },
                        new[] { reader.GetFieldType(0), reader.GetFieldType(1), reader.GetFieldType(2), reader.GetFieldType(3), reader.GetFieldType(4) });
                    DataTable schema = reader.GetSchemaTable();
                    Assert.Equal("q_rows", schema.Rows[2][SchemaTableColumn.BaseTableName]);
                    // Only id, the primary key, is flagged as a key column.
                    Assert.Equal(true, schema.Rows[0][SchemaTableColumn.IsKey]);
                    Assert.Equal(false, schema.Rows[1][SchemaTableColumn.IsKey]);

                    for (int i = 1; i <= 8; i++)
                    {
                        Assert.True(reader.Read());
                        Assert.Equal(i, reader.GetInt32(0));
                        Assert.Equal(i + 0.5, reader.GetDouble(1));
                        Assert.Equal("row " + i, reader.GetString(2));
                        Assert.Equal(new DateTime(2026, 1, i), reader.GetDateTime(3));
                        Assert.Equal(new TimeSpan(9, 30, i), reader.GetDateTime(4).TimeOfDay);
                    }
                    // After the eighth row, Read returns false.
                    Assert.False(reader.Read());
                }
            }
        }

        [Fact]
        public void ReaderBehavioursStopWhereAsked()
        {
            using (TripSqlConnection connection = m_server.Open(blockSize: 2))
            {
                Execute(connection, "CREATE TABLE q_behaviour (id INTEGER)");
                Execute(connection, "INSERT INTO q_behaviour VALUES (1), (2), (3), (4), (5)");
                TripSqlCommand command = new TripSqlCommand("SELECT id FROM q_behaviour ORDER BY id", connection);

                // SingleRow stops after the first row even though five exist.
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(1, reader.GetInt32(0));
                    Assert.False(reader.Read());
                }
                // SchemaOnly returns the column schema but no rows.
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    Assert.Equal("id", reader.GetSchemaTable().Rows[0][SchemaTableColumn.ColumnName]);
                    Assert.False(reader.Read());
                }
                // A copy of the five rows is made so the copy can be dropped while a reader is
                // still open on it.
                Execute(connection, "CREATE TABLE q_gone AS SELECT id FROM q_behaviour");
                using (IDataReader reader = new TripSqlCommand("SELECT id FROM q_gone", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.True(reader.Read());
                    // The first two rows have been read; the third Read has to go back to the
                    // server for a table that no longer exists, and it fails with
                    // TripAdoException.
                    Execute(connection, "DROP TABLE q_gone");
                    Assert.Throws<TripAdoException>(() => reader.Read());
                }
                // CloseConnection makes disposing the reader close the connection, so the outer
                // using disposes a connection that is already closed.
                using (IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    Assert.True(reader.Read());
                }
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }

        [Fact]
        public void NullAndEmptyCellsStayApart()
        {
            using (TripSqlConnection connection = m_server.Open())
            {
                Execute(connection, "CREATE TABLE q_null (id INTEGER, s VARCHAR(10), n INTEGER)");
                // '' and NULL are stored in the same row so they can be compared side by side.
                Execute(connection, "INSERT INTO q_null VALUES (1, '', NULL)");
                using (IDataReader reader = new TripSqlCommand("SELECT s, n FROM q_null", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.False(reader.IsDBNull(0));
                    Assert.Equal("", reader.GetString(0));
                    Assert.True(reader.IsDBNull(1));
                    // A NULL cell comes back as DBNull.Value, while an empty string is not treated
                    // as null.
                    Assert.Equal(DBNull.Value, reader.GetValue(1));
                }
            }
        }

        [Fact]
        public void StatementsReportTheRowsTheyChangeAndSqlErrorsTheirMessage()
        {
            using (TripSqlConnection connection = m_server.Open())
            {
                Assert.Equal(0, Execute(connection, "CREATE TABLE q_stmt (id INTEGER, s VARCHAR(10))"));
                Assert.Equal(3, Execute(connection, "INSERT INTO q_stmt VALUES (1, 'a'), (2, 'b'), (3, 'c')"));
                // Rows 2 and 3 match id > 1, so 2 rows are updated.
                Assert.Equal(2, Execute(connection, "UPDATE q_stmt SET s = 'x' WHERE id > 1"));
                using (IDataReader reader = new TripSqlCommand("DELETE FROM q_stmt WHERE s = 'x'", connection).ExecuteReader())
                {
                    // A DELETE run through ExecuteReader still reports its count, 2, through
                    // RecordsAffected.
                    Assert.Equal(2, reader.RecordsAffected);
                }
                using (IDataReader reader = new TripSqlCommand("SELECT id FROM q_stmt", connection).ExecuteReader())
                {
                    // A SELECT reports -1, not the number of rows it returns.
                    Assert.Equal(-1, reader.RecordsAffected);
                }
                TripAdoException x = Assert.Throws<TripAdoException>(() => Execute(connection, "SELECT x FROM no_such_table"));
                // The exception message includes the server's error text.
                Assert.Contains("no such table: no_such_table", x.Message);
            }
        }

        [Fact]
        public void ScalarGivesTheFirstCellWithLongValuesFetched()
        {
            using (TripSqlConnection connection = m_server.Open())
            {
                Execute(connection, "CREATE TABLE q_scalar (id INTEGER, txt LONG VARCHAR)");
                Execute(connection, "INSERT INTO q_scalar VALUES (1, 'first'), (2, 'second')");
                // COUNT(*) comes back as a boxed int.
                Assert.Equal(2, new TripSqlCommand("SELECT COUNT(*) FROM q_scalar", connection).ExecuteScalar());
                // A LONG VARCHAR cell is fetched in full, so ExecuteScalar returns the text
                // itself.
                Assert.Equal("second", Scalar(connection, "SELECT txt FROM q_scalar WHERE id = 2"));
            }
        }

        [Fact]
        public void ParametersReplaceTheirMarkers()
        {
            using (TripSqlConnection connection = m_server.Open())
            {
                Execute(connection, "CREATE TABLE q_param (id INTEGER, n NUMERIC, s VARCHAR(40), d DATE)");
                // A parameter name may carry the "@" prefix. The ? marker is filled by n, the
                // second parameter and the only one without a named marker. A text value
                // containing apostrophes must come back unchanged.
                Execute(connection, "INSERT INTO q_param VALUES (@id, ?, @s, @d)", new TripSqlParameter("@id", 7), new TripSqlParameter("n", 2.25),
                    new TripSqlParameter("s", "it's O'Brien"), new TripSqlParameter("d", new DateTime(2026, 12, 11)));
                // A null parameter value is stored as NULL and read back as DBNull.
                Execute(connection, "INSERT INTO q_param VALUES (@id, NULL, @s, NULL)", new TripSqlParameter("id", 8), new TripSqlParameter("s", null));

                using (IDataReader reader = new TripSqlCommand("SELECT id, n, s, d FROM q_param ORDER BY id", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(new object[] { 7, 2.25, "it's O'Brien", new DateTime(2026, 12, 11) }, new[] { reader[0], reader[1], reader[2], reader[3] });
                    Assert.True(reader.Read());
                    Assert.True(reader.IsDBNull(2));
                }
                // A parameter whose name appears nowhere in the text is an error, not silently
                // ignored.
                TripAdoException x = Assert.Throws<TripAdoException>(() => Execute(connection, "SELECT 1", new TripSqlParameter("missing", 1)));
                Assert.Contains("Parameter markers not found", x.Message);

                // Markers are whole names outside quoted text, values put in included; a text value is quoted whatever its type
                Execute(connection, "INSERT INTO q_param (s, n, id) VALUES (@s, ?, @id2)", new TripSqlParameter("s", "Who? @id2") { DbType = DbType.Object },
                    new TripSqlParameter("n", 1.5), new TripSqlParameter("id2", 9));
                // @id must not match inside @id2: the row inserted with id 9 is moved to id 10.
                Execute(connection, "UPDATE q_param SET id = @id2 WHERE id = @id", new TripSqlParameter("id", 9), new TripSqlParameter("id2", 10));
                // Finds that row by id 10 and n 1.5, and checks that its text was stored with its
                // ? and @id2 intact.
                TripSqlCommand command = new TripSqlCommand("SELECT s FROM q_param WHERE id = @id AND n = 1.5", connection);
                command.Parameters.Add(new TripSqlParameter("id", 10));
                Assert.Equal("Who? @id2", command.ExecuteScalar());

                // The text runs as it stands once the parameters are gone
                command.CommandText = "SELECT COUNT(*) FROM q_param";
                command.Parameters.Clear();
                // Three rows remain: ids 7, 8 and 10.
                Assert.Equal(3, command.ExecuteScalar());
            }
        }

        [Fact]
        public void ValuesReadBackAsWrittenWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // sv-SE's dates are a TRIP date form, en-AU's are not; de-DE writes 2,25 and ko-KR 오후 9:30:01
                foreach (string name in new[] { "", "sv-SE", "en-AU", "de-DE", "ko-KR" })
                {
                    // The empty name gives the invariant culture. Each culture writes to its own
                    // table, for example "q_datesvSE", and the empty name writes to plain
                    // "q_date".
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
                    using (TripSqlConnection connection = m_server.Open())
                    {
                        string table = "q_date" + name.Replace("-", "");
                        Execute(connection, "CREATE TABLE " + table + " (d DATE, t TIME, n NUMERIC)");
                        Execute(connection, "INSERT INTO " + table + " VALUES (@d, @t, @n)", new TripSqlParameter("d", new DateTime(2026, 3, 4)),
                            new TripSqlParameter("t", new DateTime(2026, 3, 4, 21, 30, 1)) { DbType = DbType.Time }, new TripSqlParameter("n", 2.25));
                        // Switching to the invariant culture before reading means only the writes
                        // happen under each tested culture.
                        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                        using (IDataReader reader = new TripSqlCommand("SELECT d, t, n FROM " + table, connection).ExecuteReader())
                        {
                            Assert.True(reader.Read());
                            Assert.Equal(new DateTime(2026, 3, 4), reader.GetValue(0));
                            Assert.Equal(new TimeSpan(21, 30, 1), reader.GetDateTime(1).TimeOfDay);
                            Assert.Equal(2.25, reader.GetValue(2));
                        }
                    }
                }
            }
            finally
            {
                // Restores the thread's culture even when an assertion fails, so later tests on
                // this thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Opens a connection to a server that reads the login and answers with
        /// the first <c>split</c> bytes of <c>answer</c>, then, unless <c>cut</c>, the rest.
        /// </summary>
        static void OpenAgainst(byte[] answer, int split, bool cut)
        {
            // Port 0 lets the system pick a free port, which the connection string then reads from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request = new byte[8192];
                    int n = 0, got = 1;
                    // got starts at 1 so the loop runs at least once. Reading stops when the
                    // connection ends, or once at least 4 bytes have arrived and n reaches the
                    // Int32 at the start of the request, which counts the whole request including
                    // itself.
                    while (got > 0 && (n < 4 || n < BitConverter.ToInt32(request, 0)))
                        n += got = stream.Read(request, n, request.Length - n);
                    stream.Write(answer, 0, split);
                    // The pause lets the client receive the first part of the answer on its own
                    // before the rest follows or the connection closes.
                    Thread.Sleep(200);
                    if (!cut)
                    {
                        stream.Write(answer, split, answer.Length - split);
                        // Waits for the client's next data or for it to close, so the socket stays
                        // open until the client has finished reading.
                        stream.Read(request, 0, request.Length);
                    }
                }
            });
            server.Start();
            try
            {
                new TripSqlConnection("Data Source=127.0.0.1;Port=" + ((IPEndPoint)listener.LocalEndpoint).Port + ";User ID=scott;Password=tiger").Open();
            }
            finally
            {
                // Join runs even when Open throws, so the server thread is done before the
                // listener stops and the exception then reaches the caller.
                server.Join();
                listener.Stop();
            }
        }

        [Fact]
        public void AnswersAreReadWholeOrNotAtAll()
        {
            byte[] text = Encoding.UTF8.GetBytes("Login refused here");
            MemoryStream answer = new MemoryStream();
            // The layout is an Int32 total length that counts itself, an Int32 zero, an Int16 text
            // length, then the UTF-8 text. The 18-byte text makes the total 4 + 4 + 2 + 18 = 28.
            answer.Write(BitConverter.GetBytes(4 + 4 + 2 + text.Length), 0, 4);
            answer.Write(BitConverter.GetBytes(0), 0, 4);
            answer.Write(BitConverter.GetBytes((short)text.Length), 0, 2);
            answer.Write(text, 0, text.Length);

            // With a split of 1, the client gets a single byte and the rest 200 ms later. It must
            // still put the answer together and raise exactly the server's text.
            TripAdoException x = Assert.Throws<TripAdoException>(() => OpenAgainst(answer.ToArray(), 1, false));
            Assert.Equal("Login refused here", x.Message);
            // Only 25 of the 28 bytes arrive before the connection closes, and the client throws
            // IOException instead of using a partial answer.
            Assert.Throws<IOException>(() => OpenAgainst(answer.ToArray(), (int)answer.Length - 3, true));
        }

        [Fact]
        public void LongValuesAreFetchedOnDemand()
        {
            using (TripSqlConnection connection = m_server.Open())
            {
                Execute(connection, "CREATE TABLE q_long (txt LONG VARCHAR, bin LONG VARBINARY)");
                Execute(connection, "INSERT INTO q_long VALUES (@t, X'00FF7F80')", new TripSqlParameter("t", "Grüße ✓"));
                using (IDataReader reader = new TripSqlCommand("SELECT txt, bin FROM q_long", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // With a null buffer, GetBytes returns the field's full length: the four bytes
                    // of the literal.
                    Assert.Equal(4, reader.GetBytes(1, 0, null, 0, 0));
                    byte[] bytes = new byte[4];
                    Assert.Equal(4, reader.GetBytes(1, 0, bytes, 0, 4));
                    Assert.Equal(new byte[] { 0x00, 0xFF, 0x7F, 0x80 }, bytes);

                    // Reading from offset 2 returns only the 2 bytes left, even though 4 were
                    // asked for.
                    Assert.Equal(2, reader.GetBytes(1, 2, bytes, 0, 4));

                    // For GetChars, the length is counted in characters: the text is 7 characters
                    // long.
                    Assert.Equal(7, reader.GetChars(0, 0, null, 0, 0));
                    char[] chars = new char[7];
                    Assert.Equal(4, reader.GetChars(0, 0, chars, 0, 4));
                    // Characters 4 to 6 of the field go to buffer positions 4 to 6; 7 are asked
                    // for but only 3 remain.
                    Assert.Equal(3, reader.GetChars(0, 4, chars, 4, 7));
                    Assert.Equal("Grüße ✓", new string(chars));
                    // Reading the field in pieces does not use it up: GetString still returns the
                    // whole text.
                    Assert.Equal("Grüße ✓", reader.GetString(0));
                }
            }
        }
    }
}
