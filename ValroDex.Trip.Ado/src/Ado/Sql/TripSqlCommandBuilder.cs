using System;
using System.Data;
using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// Generates the insert, update and delete commands of a TripSqlDataAdapter from
    /// its select command's schema, with @ parameter markers.
    ///</summary>
    public sealed class TripSqlCommandBuilder : DbCommandBuilder
    {
        ///<summary>
        /// Initializes a new TripSqlCommandBuilder.
        ///</summary>
        public TripSqlCommandBuilder()
        {
        }

        ///<summary>
        /// Initializes a new TripSqlCommandBuilder for a data adapter.
        ///</summary>
        public TripSqlCommandBuilder(TripSqlDataAdapter adapter)
        {
            DataAdapter = adapter;
        }

        ///<summary>
        /// Gives a parameter the DbType of its column's TRIPsql type, so that numbers
        /// and dates are written as such.
        ///</summary>
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
            // ProviderType holds the column's TripSqlType as an int. Types not listed here, LONG
            // VARCHAR among them, become String and are written as quoted literals.
            switch ((TripSqlType)(int)row[SchemaTableColumn.ProviderType])
            {
                case TripSqlType.Int:
                    parameter.DbType = DbType.Int32;
                    break;
                case TripSqlType.Float:
                    parameter.DbType = DbType.Double;
                    break;
                case TripSqlType.Date:
                    parameter.DbType = DbType.Date;
                    break;
                case TripSqlType.Time:
                    parameter.DbType = DbType.Time;
                    break;
                case TripSqlType.DateTime:
                    parameter.DbType = DbType.DateTime;
                    break;
                case TripSqlType.LongVarBinary:
                    parameter.DbType = DbType.Binary;
                    break;
                default:
                    parameter.DbType = DbType.String;
                    break;
            }
        }

        ///<summary>
        /// Gets the name of the parameter of that ordinal.
        ///</summary>
        protected override string GetParameterName(int parameterOrdinal)
        {
            // Names and placeholders are both "@p" plus the ordinal (ordinal 3 gives @p3).
            // DoPrepare can therefore find each generated marker by its parameter's name.
            return "@p" + parameterOrdinal;
        }

        ///<summary>
        /// Gets the parameter name of a column.
        ///</summary>
        protected override string GetParameterName(string parameterName)
        {
            return "@" + parameterName;
        }

        ///<summary>
        /// Gets the marker of the parameter of that ordinal.
        ///</summary>
        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        ///<summary>
        /// Hooks the builder to the RowUpdating event of a TripSqlDataAdapter, or unhooks it
        /// from its present one.
        ///</summary>
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            // This is called with the adapter currently set to unhook from it, and with any other
            // adapter to hook to it. The cast means only a TripSqlDataAdapter can be used.
            if (adapter == base.DataAdapter)
                ((TripSqlDataAdapter)adapter).RowUpdating -= OnRowUpdating;
            else
                ((TripSqlDataAdapter)adapter).RowUpdating += OnRowUpdating;
        }

        private void OnRowUpdating(object sender, RowUpdatingEventArgs e)
        {
            // The base fills in the generated insert, update or delete command for the row before
            // it runs.
            RowUpdatingHandler(e);
        }
    }
}
