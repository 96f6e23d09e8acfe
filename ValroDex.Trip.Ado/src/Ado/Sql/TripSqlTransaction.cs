using System;
using System.Data;
using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// A transaction of a TRIP session, begun on the server by TripSqlConnection.BeginTransaction
    /// and ended there by Commit or Rollback.
    ///</summary>
    public sealed class TripSqlTransaction : DbTransaction
    {
        private TripSqlConnection m_connection;
        private IsolationLevel m_isolationLevel;

        internal TripSqlTransaction(TripSqlConnection connection, IsolationLevel isolationLevel)
        {
            // BEGIN runs before any field is set. If it fails, the constructor throws and no
            // transaction object exists.
            new TripSqlCommand("BEGIN TRANSACTION", connection).ExecuteNonQuery();
            m_connection = connection;
            m_isolationLevel = isolationLevel;
        }

        ///<summary>
        /// Gets the connection of the transaction; null once it has ended.
        ///</summary>
        protected override DbConnection DbConnection
        {
            get { return m_connection; }
        }

        ///<summary>
        /// Gets the isolation level asked for.
        ///</summary>
        public override IsolationLevel IsolationLevel
        {
            get { return m_isolationLevel; }
        }

        ///<summary>
        /// Commits the transaction.
        ///</summary>
        public override void Commit()
        {
            End("COMMIT");
        }

        ///<summary>
        /// Rolls the transaction back.
        ///</summary>
        public override void Rollback()
        {
            End("ROLLBACK");
        }

        ///<summary>
        /// Rolls back a transaction that has not ended.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            // Only a transaction still bound to an open connection is rolled back. After Commit or
            // Rollback the connection is null, so disposing again does nothing.
            if (disposing && m_connection != null && m_connection.State == ConnectionState.Open)
                Rollback();
            base.Dispose(disposing);
        }

        private void End(string sql)
        {
            if (m_connection == null)
                throw new InvalidOperationException("The transaction has already ended.");
            new TripSqlCommand(sql, m_connection).ExecuteNonQuery();
            // The connection is cleared only after the statement succeeds, so a failed COMMIT
            // leaves the transaction open and it can still be rolled back.
            m_connection = null;
        }
    }
}
