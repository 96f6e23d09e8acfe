using System;
using System.Data.Common;
using System.Globalization;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// Builds and reads the connection strings of TripSqlConnection.
    ///</summary>
    public sealed class TripSqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        ///<summary>
        /// Initializes an empty connection string builder.
        ///</summary>
        public TripSqlConnectionStringBuilder()
        {
        }

        ///<summary>
        /// Initializes a connection string builder from a connection string.
        ///</summary>
        public TripSqlConnectionStringBuilder(string connectionString)
        {
            // The base class parses the string, and its keys are case-insensitive, so "port" and
            // "Port" are the same key.
            ConnectionString = connectionString;
        }

        ///<summary>
        /// Gets or sets the host of the TRIP server (Data Source).
        ///</summary>
        public string DataSource
        {
            // Each get reads the stored key afresh, so a value changed through the indexer shows
            // at once. An absent key yields the default.
            get { return GetString("Data Source", ""); }
        }

        ///<summary>
        /// Gets or sets the TRIP server's client port (Port, 23457 by default).
        ///</summary>
        public int Port
        {
            get { return GetInt("Port", 23457); }
        }

        ///<summary>
        /// Gets or sets the user name (User ID).
        ///</summary>
        public string UserID
        {
            get { return GetString("User ID", ""); }
        }

        ///<summary>
        /// Gets or sets the password (Password).
        ///</summary>
        public string Password
        {
            get { return GetString("Password", ""); }
        }

        ///<summary>
        /// Gets or sets the seconds to wait for the server (Connection Timeout, 60 by default).
        ///</summary>
        public int ConnectionTimeout
        {
            get { return GetInt("Connection Timeout", 60); }
        }

        ///<summary>
        /// Gets or sets the number of rows fetched at a time (Block Size, 100 by default).
        ///</summary>
        public int BlockSize
        {
            get { return GetInt("Block Size", 100); }
        }

        private string GetString(string key, string defaultValue)
        {
            object value;
            // Values are converted with the invariant culture, so the result does not depend on
            // the machine's locale.
            return TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        private int GetInt(string key, int defaultValue)
        {
            object value;
            // A value that is not a number throws FormatException when it is read, not when the
            // string is parsed. "Port=abc" fails only once Open asks for the port.
            return TryGetValue(key, out value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;
        }
    }
}
