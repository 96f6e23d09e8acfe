using System;
using System.Data;
using System.Data.Common;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// A parameter of a TripSqlCommand: its value replaces the parameter's marker
    /// (@name or ?) in the command text.
    ///</summary>
    public sealed class TripSqlParameter : DbParameter
    {
        private string m_strName = "";
        private object m_value;
        private DbType m_dbType = DbType.String;
        private bool m_bDbTypeSet = false;
        private ParameterDirection m_direction = ParameterDirection.Input;
        private bool m_bNullable;
        private int m_nSize;
        private string m_strSourceColumn = "";
        private bool m_bSourceColumnNullMapping;
        private DataRowVersion m_sourceVersion = DataRowVersion.Current;

        ///<summary>
        /// Initializes a new TripSqlParameter.
        ///</summary>
        public TripSqlParameter()
        {
        }

        ///<summary>
        /// Initializes a new TripSqlParameter with its name and value.
        ///</summary>
        public TripSqlParameter(string name, object value)
        {
            m_strName = name;
            m_value = value;
        }

        ///<summary>
        /// Gets or sets the type of the value; unless set, the type that the value's
        /// CLR type maps to (a DateTime is a TRIP DATE).
        ///</summary>
        public override DbType DbType
        {
            get
            {
                // An explicit type wins until ResetDbType. Otherwise the type is inferred from the
                // current value on every read, so replacing Value changes it.
                if (m_bDbTypeSet)
                    return m_dbType;
                // These are tested before the type code: TimeSpan and Guid report TypeCode.Object
                // and would fall to String, and DateTime maps to Date rather than DateTime.
                if (m_value is DateTime)
                    return DbType.Date;
                if (m_value is TimeSpan)
                    return DbType.Time;
                if (m_value is Guid)
                    return DbType.Guid;
                switch (Convert.GetTypeCode(m_value))
                {
                    case TypeCode.Byte:
                    case TypeCode.SByte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                        return DbType.Int32;
                    // UInt32 goes to Int64 because Int32 cannot hold values above 2,147,483,647.
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        return DbType.Int64;
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return DbType.Double;
                    case TypeCode.Boolean:
                        return DbType.Boolean;
                    // null gives TypeCode.Empty and DBNull gives TypeCode.DBNull, so both infer
                    // String, as char and string do.
                    default:
                        return DbType.String;
                }
            }
            set
            {
                // An explicit type sticks: later Value changes no longer affect it.
                m_dbType = value;
                m_bDbTypeSet = true;
            }
        }

        ///<summary>
        /// Lets the type follow the value again.
        ///</summary>
        public override void ResetDbType()
        {
            m_bDbTypeSet = false;
        }

        ///<summary>
        /// Gets or sets whether the parameter is input, output or both; only input values replace markers.
        ///</summary>
        public override ParameterDirection Direction
        {
            get { return m_direction; }
            set { m_direction = value; }
        }

        ///<summary>
        /// Gets or sets whether the parameter accepts null values.
        ///</summary>
        public override bool IsNullable
        {
            get { return m_bNullable; }
            set { m_bNullable = value; }
        }

        ///<summary>
        /// Gets or sets the name of the parameter; its marker is @name.
        ///</summary>
        public override string ParameterName
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        ///<summary>
        /// Gets or sets the maximum size of the value.
        ///</summary>
        public override int Size
        {
            get { return m_nSize; }
            set { m_nSize = value; }
        }

        ///<summary>
        /// Gets or sets the DataSet column the value comes from.
        ///</summary>
        public override string SourceColumn
        {
            get { return m_strSourceColumn; }
            set { m_strSourceColumn = value; }
        }

        ///<summary>
        /// Gets or sets whether the source column is nullable.
        ///</summary>
        public override bool SourceColumnNullMapping
        {
            get { return m_bSourceColumnNullMapping; }
            set { m_bSourceColumnNullMapping = value; }
        }

        ///<summary>
        /// Gets or sets the version of the DataRow the value comes from.
        ///</summary>
        public override DataRowVersion SourceVersion
        {
            get { return m_sourceVersion; }
            set { m_sourceVersion = value; }
        }

        ///<summary>
        /// Gets or sets the value; null or DBNull is written as NULL.
        ///</summary>
        public override object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }
}
