using System;
using System.Data;
using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// Fills a DataSet from a TRIP server and saves its changes back with TripSqlCommands.
    ///</summary>
    public sealed class TripSqlDataAdapter : DbDataAdapter
    {
        ///<summary>
        /// Occurs during Update before a command is executed against the server.
        ///</summary>
        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        ///<summary>
        /// Occurs during Update after a command has been executed against the server.
        ///</summary>
        public event EventHandler<RowUpdatedEventArgs> RowUpdated;

        ///<summary>
        /// Initializes a new TripSqlDataAdapter.
        ///</summary>
        public TripSqlDataAdapter()
        {
        }

        ///<summary>
        /// Initializes a new TripSqlDataAdapter with its select command.
        ///</summary>
        public TripSqlDataAdapter(TripSqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        ///<summary>
        /// Initializes a new TripSqlDataAdapter with its select statement and connection.
        ///</summary>
        public TripSqlDataAdapter(string selectCommandText, TripSqlConnection connection)
        {
            SelectCommand = new TripSqlCommand(selectCommandText, connection);
        }

        ///<summary>
        /// Initializes a new TripSqlDataAdapter with its select statement and connection string.
        ///</summary>
        public TripSqlDataAdapter(string selectCommandText, string connectionString)
        {
            // This connection is created closed. DbDataAdapter.Fill opens a closed connection
            // itself and closes it again afterwards.
            SelectCommand = new TripSqlCommand(selectCommandText, new TripSqlConnection(connectionString));
        }

        ///<summary>
        /// Gets or sets the statement that selects the rows.
        ///</summary>
        public new TripSqlCommand SelectCommand
        {
            // The getters cast, so a command of another class set through the base adapter
            // interfaces throws InvalidCastException when read back.
            get { return (TripSqlCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }

        ///<summary>
        /// Gets or sets the statement that inserts new rows.
        ///</summary>
        public new TripSqlCommand InsertCommand
        {
            get { return (TripSqlCommand)base.InsertCommand; }
            set { base.InsertCommand = value; }
        }

        ///<summary>
        /// Gets or sets the statement that updates changed rows.
        ///</summary>
        public new TripSqlCommand UpdateCommand
        {
            get { return (TripSqlCommand)base.UpdateCommand; }
            set { base.UpdateCommand = value; }
        }

        ///<summary>
        /// Gets or sets the statement that deletes rows.
        ///</summary>
        public new TripSqlCommand DeleteCommand
        {
            get { return (TripSqlCommand)base.DeleteCommand; }
            set { base.DeleteCommand = value; }
        }

        ///<summary>
        /// Raises RowUpdating.
        ///</summary>
        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            // TripSqlCommandBuilder hooks this event to supply its generated commands, so raising
            // it before each row's command runs is what lets those commands execute.
            if (RowUpdating != null)
                RowUpdating(this, value);
        }

        ///<summary>
        /// Raises RowUpdated.
        ///</summary>
        protected override void OnRowUpdated(RowUpdatedEventArgs value)
        {
            // The event is raised only when handlers are attached; without any, the row's outcome
            // is left as the base class set it.
            if (RowUpdated != null)
                RowUpdated(this, value);
        }
    }
}
