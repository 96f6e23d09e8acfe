/*
 * Runs a round trip against a TRIP server through the ADO.NET provider factory: it creates a
 * table, inserts three parameterized rows, prints them in id order and drops the table. Every
 * command uses the one connection, whose string is the first argument.
 */
using System;
using System.Data.Common;

namespace ValroDex.Trip.Examples
{
    ///<summary>
    /// Creates a table on a TRIP server, inserts a few rows with parameters, reads them back
    /// and prints them, through the provider's factory.
    ///
    ///   TripSqlExample.exe "Data Source=127.0.0.1;Port=23457;User ID=...;Password=..."
    ///</summary>
    class Program
    {
        static void Main(string[] args)
        {
            // GetFactory looks the provider up by its invariant name, so the provider must be
            // registered with DbProviderFactories.
            DbProviderFactory factory = DbProviderFactories.GetFactory("ValroDex.Trip.Ado.Sql");
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = args[0];
                connection.Open();

                // This command object is reused for the CREATE, SELECT and DROP statements by
                // changing its text.
                DbCommand command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE example_books (id INTEGER, title VARCHAR(80), published DATE)";
                command.ExecuteNonQuery();

                string[] titles = { "The Name of the Rose", "Foucault's Pendulum", "Baudolino" };
                DateTime[] dates = { new DateTime(1980, 9, 1), new DateTime(1988, 10, 1), new DateTime(2000, 9, 1) };
                for (int i = 0; i < titles.Length; i++)
                {
                    // Each row gets a new command, so its parameters do not pile onto the previous
                    // row's.
                    DbCommand insert = connection.CreateCommand();
                    insert.CommandText = "INSERT INTO example_books (id, title, published) VALUES (@id, @title, @published)";
                    // Ids run from 1 to 3, pairing titles[i] with dates[i].
                    AddParameter(factory, insert, "id", i + 1);
                    AddParameter(factory, insert, "title", titles[i]);
                    AddParameter(factory, insert, "published", dates[i]);
                    insert.ExecuteNonQuery();
                }

                command.CommandText = "SELECT id, title, published FROM example_books ORDER BY id";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The title is left-aligned in 24 columns, so row 1 prints as "1  The Name
                        // of the Rose      1980-09-01".
                        Console.WriteLine("{0}  {1,-24}  {2:yyyy-MM-dd}", reader.GetInt32(0), reader.GetString(1), reader.GetDateTime(2));
                    }
                }

                command.CommandText = "DROP TABLE example_books";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The parameter comes from the same factory as the connection, so it is the provider's own
        /// parameter type.
        /// </summary>
        static void AddParameter(DbProviderFactory factory, DbCommand command, string name, object value)
        {
            DbParameter parameter = factory.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
