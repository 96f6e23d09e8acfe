using System;
using System.Data;
using System.Data.Common;
using System.Text;
using ValroDex.Trip.Net;
using ValroDex.Trip.Sqlengine.Api;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// Represents an open connection to a TRIP server: a TRIPnet session logged in
    /// with the user and password of the connection string.
    ///</summary>
    public sealed class TripSqlConnection : DbConnection
    {
        private TripSqlConnectionStringBuilder m_builder = new TripSqlConnectionStringBuilder();
        private ConnectionState m_state = ConnectionState.Closed;
        private Toolkit m_api;
        private TripSqlApi m_sqlApi;
        private Encoding m_encoding;

        ///<summary>
        /// Initializes a new TripSqlConnection.
        ///</summary>
        public TripSqlConnection()
        {
        }

        ///<summary>
        /// Initializes a new TripSqlConnection with its connection string.
        ///</summary>
        public TripSqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        ///<summary>
        /// Gets or sets the connection string (Data Source, Port, User ID, Password, Connection Timeout, Block Size).
        ///</summary>
        public override string ConnectionString
        {
            get { return m_builder.ConnectionString; }
            // A null string is taken as empty. The whole builder is replaced, so keys from an
            // earlier string do not carry over.
            set { m_builder = new TripSqlConnectionStringBuilder(value == null ? "" : value); }
        }

        ///<summary>
        /// Gets the seconds to wait for the server.
        ///</summary>
        public override int ConnectionTimeout
        {
            get { return m_builder.ConnectionTimeout; }
        }

        ///<summary>
        /// Gets the name of the current database; TRIP has none to choose.
        ///</summary>
        public override string Database
        {
            get { return ""; }
        }

        ///<summary>
        /// Gets the host of the TRIP server.
        ///</summary>
        public override string DataSource
        {
            get { return m_builder.DataSource; }
        }

        ///<summary>
        /// Gets the version of the server; TRIPnet does not tell it.
        ///</summary>
        public override string ServerVersion
        {
            get { return ""; }
        }

        ///<summary>
        /// Gets the state of the connection.
        ///</summary>
        public override ConnectionState State
        {
            get { return m_state; }
        }

        ///<summary>
        /// Gets the name of the user logged in.
        ///</summary>
        public string UserName
        {
            get { return m_builder.UserID; }
        }

        internal TripSqlApi Api
        {
            get { return m_sqlApi; }
        }

        internal int GetBlockSize()
        {
            return m_builder.BlockSize;
        }

        ///<summary>
        /// The encoding of the session's data, as the engine names it.
        ///</summary>
        internal Encoding GetEncoding()
        {
            return m_encoding;
        }

        ///<summary>
        /// The session's TRIP date form, in which the server reads and writes dates.
        ///</summary>
        internal TripDateForm GetDateForm()
        {
            return m_api.GetDateForm();
        }

        ///<summary>
        /// Connects to the TRIP server and logs in.
        ///</summary>
        public override void Open()
        {
            // A second Open throws instead of starting another session on top of the live one.
            if (m_state == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");

            Toolkit api = new Toolkit();
            // Connection Timeout is in seconds and Connect takes milliseconds: 60 becomes 60000.
            api.Connect(DataSource, m_builder.Port, ConnectionTimeout * 1000);
            // A login status with the low bit clear is a failure, so 2 fails and 1 or 3 succeeds.
            if ((api.Login(m_builder.UserID, m_builder.Password) & 1) == 0)
            {
                // The session is closed before throwing, so a failed login leaves no open
                // connection to the server.
                api.Close();
                throw new TripAdoException(api.StatusText);
            }
            // The fields are set only after a successful login, so a failed Open leaves the
            // connection Closed with no session.
            m_api = api;
            m_sqlApi = new TripSqlApi(this, api);
            // An encoding name that .NET does not know makes Encoding.GetEncoding throw, and the
            // state stays Closed.
            m_encoding = Encoding.GetEncoding(m_sqlApi.GetEncoding());
            m_state = ConnectionState.Open;
        }

        ///<summary>
        /// Logs out and closes the connection.
        ///</summary>
        public override void Close()
        {
            // The fields are cleared before Logout, so the connection reads Closed even if Logout
            // throws. Calling Close again does nothing.
            Toolkit api = m_api;
            m_api = null;
            m_sqlApi = null;
            m_state = ConnectionState.Closed;
            if (api != null)
                api.Logout();
        }

        ///<summary>
        /// Not supported: a TRIP session has no database to change to.
        ///</summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        ///<summary>
        /// Starts a transaction on the server.
        ///</summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new TripSqlTransaction(this, isolationLevel);
        }

        ///<summary>
        /// Creates a TripSqlCommand on this connection.
        ///</summary>
        protected override DbCommand CreateDbCommand()
        {
            return new TripSqlCommand("", this);
        }

        ///<summary>
        /// Closes the connection when disposed.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            // The session is closed only when disposing; the finalizer path does not touch it.
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}
