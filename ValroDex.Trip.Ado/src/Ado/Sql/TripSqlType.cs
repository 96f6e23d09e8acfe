namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The data types of TRIPsql columns.
    ///</summary>
    public enum TripSqlType
    {
        /// <summary>
        /// Member order fixes the numeric values, with Null as 0.
        /// </summary>
        Null,
        Int,
        Float,
        Date,
        Time,
        DateTime,
        VarChar,
        LongVarChar,
        LongVarBinary
    }
}
