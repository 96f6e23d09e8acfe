using System;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// Class used by TripSqlDataReader for complex datatypes, like LONG types
    ///</summary>
    internal class TripSqlTypeInfo
    {
        ///<summary>
        /// Maps Trip SQL type to system/CLR type 
        ///</summary>
        ///<returns>
        /// System.Type (String if Trip SQL type is not mappable)
        ///</returns>
        public static Type GetSystemType(TripSqlType t)
        {
            Type result = typeof(string);
            switch (t)
            {
                case TripSqlType.Date:
                    result = typeof(System.DateTime);
                    break;
                case TripSqlType.Float:
                    result = typeof(System.Double);
                    break;
                case TripSqlType.Int:
                    result = typeof(System.Int32);
                    break;
                case TripSqlType.LongVarBinary:
                    result = typeof(byte[]);
                    break;
                case TripSqlType.LongVarChar:
                    result = typeof(string);
                    break;
                // Time, Date and DateTime all map to System.DateTime, so the returned Type alone
                // cannot tell these three apart.
                case TripSqlType.Time:
                    result = typeof(System.DateTime);
                    break;
                case TripSqlType.DateTime:
                    result = typeof(System.DateTime);
                    break;
                // Any type without a case here, including TripSqlType members added later, reads
                // as string, the same as the initial value.
                default:
                    result = typeof(string);
                    break;
            }
            return result;
        }

        ///<summary>
        /// Gets the SQL type name of a Trip SQL type. 
        ///</summary>
        ///<returns>
        /// The type name ("VARCHAR" if the Trip SQL type is not mappable)
        ///</returns>
        public static string GetName(TripSqlType t)
        {
            string retval = "VARCHAR";
            switch (t)
            {
                case TripSqlType.Date:
                    retval = "DATE";
                    break;
                // Float is named NUMERIC, while GetSystemType gives Double for it; change the two
                // methods together to keep them consistent.
                case TripSqlType.Float:
                    retval = "NUMERIC";
                    break;
                case TripSqlType.Int:
                    retval = "INTEGER";
                    break;
                case TripSqlType.LongVarBinary:
                    retval = "LONG VARBINARY";
                    break;
                case TripSqlType.LongVarChar:
                    retval = "LONG VARCHAR";
                    break;
                case TripSqlType.Time:
                    retval = "TIME";
                    break;
                // Any type without a case here, including new TripSqlType members, is named
                // VARCHAR.
                default:
                    retval = "VARCHAR";
                    break;
            }
            return retval;
        }
    }
}
