using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ////<summary>
    /// Represents a set of methods for creating instances of a provider's implementation of the data source classes
    ///</summary>
    public sealed class TripSqlProviderFactory : DbProviderFactory
    {
        ///<summary>
        ///  The instance that DbProviderFactories reads.
        ///</summary>
        public static readonly TripSqlProviderFactory Instance = new TripSqlProviderFactory();

        ///<summary>
        ///  Instantiates a TripSqlCommand.
        ///</summary>
        public override DbCommand CreateCommand()
        {
            // Each Create method returns a new object on every call; nothing is cached or shared
            // by the factory.
            return new TripSqlCommand();
        }

        ///<summary>
        ///  Instantiates a TripSqlDataAdapter.
        ///</summary>
        public override DbDataAdapter CreateDataAdapter()
        {
            return new TripSqlDataAdapter();
        }

        ///<summary>
        ///  Instantiates a TripSqlConnection.
        ///</summary>
        public override DbConnection CreateConnection()
        {
            return new TripSqlConnection();
        }

        ///<summary>
        ///  Instantiates a TripSqlParameter.
        ///</summary>
        public override DbParameter CreateParameter()
        {
            // TripSqlParameterCollection accepts only this parameter type, so parameters for these
            // commands should come from here.
            return new TripSqlParameter();
        }

        ///<summary>
        ///  Instantiates a CommandBuilder specific to a data source.
        ///</summary>
        public override DbCommandBuilder CreateCommandBuilder()
        {
            return new TripSqlCommandBuilder();
        }

        ///<summary>
        ///  Instantiates a TripSqlConnectionStringBuilder.
        ///</summary>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new TripSqlConnectionStringBuilder();
        }

        ///<summary>
        ///  This API supports the .NET Framework infrastructure and is not intended to be used directly from your code.
        ///</summary>
        public override bool CanCreateDataSourceEnumerator
        {
            get
            {
                // No data-source enumerator is offered, so callers should test this before asking
                // the factory for one.
                return false;
            }
        }
    }
} // end of namespace ValroDex.Trip.Ado.Sql
