using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Globalization;
using System.Text;
using ValroDex.Trip.Sqlengine.Api;

namespace ValroDex.Trip.Ado.Sql
{
    ////<summary>
    /// Used to read a result set returned by a TripSqlCommand.
    ///</summary>
    public sealed class TripSqlDataReader : DbDataReader
    {
        ///<summary>
        /// Starts one less than 0, and the result set doesn't exist yet.
        ///</summary>
        private static int   m_STARTPOS     = -1;
        private TripSqlResultSet   m_resultset      = null;
        private TripSqlConnection  m_connection     = null;
        /// <summary>
        /// When true, the reader owns the connection and closes it on its first Close.
        /// </summary>
        private bool         m_bCloseConnection = false;
        private bool         m_fOpen = true;
        /// <summary>
        /// Cursor, -1 until the first Read. An accessor called before Read addresses row -1.
        /// </summary>
        private int          m_nPos  = m_STARTPOS;

        /// <summary>
        /// The connection stays null here. Reading a FetchKey value, fetching a further block or
        /// calling GetSchemaTable needs one.
        /// </summary>
        internal TripSqlDataReader(TripSqlResultSet resultset)
        {
            this.m_resultset = resultset;
        }

        internal TripSqlDataReader(TripSqlResultSet resultset, TripSqlConnection connection)
        {
            this.m_resultset = resultset;
            this.m_connection = connection;
        }

        internal TripSqlDataReader(TripSqlResultSet resultset, TripSqlConnection connection, bool closeConnectionWhenFinished)
        {
            this.m_resultset = resultset;
            this.m_connection = connection;
            this.m_bCloseConnection = closeConnectionWhenFinished;
        }

        /// <summary>
        /// Runs Close at finalization, so a reader that owns its connection and was never closed
        /// closes it then.
        /// </summary>
        ~TripSqlDataReader()
        {
            Close();
        }

        ///<summary>
        /// Close the reader object.
        ///</summary>
        public override void Close()
        {
            // m_fOpen makes this run once. Later calls, including the finalizer's, leave the
            // connection alone.
            if (m_bCloseConnection && m_fOpen && m_connection != null)
            {
                m_connection.Close();
                m_connection = null;
            }
            m_fOpen = false;
        }

        ///<summary>
        /// Gets the nesting depth of the current row; always zero.
        ///</summary>
        public override int Depth
        {
            get
            {
                return 0; // return zero for non-nested results
            }
        }

        ///<summary>
        /// Gets the number of columns in the current row.
        ///</summary>
        public override int FieldCount
        {
            get
            {
                return m_resultset.ColCount;
            }
        }

        ///<summary>
        /// Gets the column located at the specified index as a Boolean.
        ///</summary>
        public override bool GetBoolean(int ordinal)
        {
            try
            {
                // Any failure in the conversion surfaces as InvalidCastException, with the cause
                // as the inner exception.
                return TripAdoConvert.ToBoolean(GetValue(ordinal));
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a boolean.", ex);
            }
        }

        ///<summary>
        /// Gets the column located at the specified index as a Byte.
        ///</summary>
        public override byte GetByte(int ordinal)
        {
            try
            {
                // Goes through the string form, so only integral text from 0 to 255 converts. 300
                // or 1.5 throws and is rethrown as InvalidCastException.
                return Byte.Parse(GetValue(ordinal).ToString());
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a byte.", ex);
            }
        }

        ///<summary>
        /// Reads a stream of bytes from the specified column, starting at location
        /// indicated by dataIndex, into the buffer, starting at the location indicated
        /// by bufferIndex.
        ///</summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] dataBytes = null;
            object value = m_resultset[m_nPos, ordinal];

            // If the value is a FetchKey, fetch the real value 
            // unless we only want to know the total size of the
            // LONGVARBINARY column...
            // if (buffer == null) then this fetch is needed
            // to find the value size.
            if (value != null
                &&
                value is FetchKey
                &&
                buffer != null && length >0)
            {
                value = ((FetchKey)value).GetValue(m_connection);
                m_resultset.ReplaceValue(m_nPos, ordinal, value);
            }

            // If sql returned a FETCHKEY object, this is a long value
            // (e.g., LONGVARCHAR or LONGVARBINARY) that was fetched on 
            // demand.  If buffer==null, the caller has only requested the
            // number of bytes in the field, and, in fact, has not even
            // ever fetched the field (since there would be no reason for 
            // that.)  Return the total size of the field.
            if (value is FetchKey)
            {
                // The size of an unfetched value comes from the result set. Once the value has
                // been fetched, the size is the length of the converted bytes instead.
                if (buffer == null || length < 1)
                    return m_resultset.GetDataSize(m_nPos, ordinal);
            }

            if (value == null)
            {
                // A null cell reads as zero bytes. DBNull is not null and matches none of these
                // branches, so it throws below.
                dataBytes = new byte[0];
            }
            else if (value is byte[])
            {
                dataBytes = (byte[])value;
            }
            else if (value is string)
            {
                // Strings are exposed as UTF-8, so the byte count can exceed the character count:
                // "é" is 2 bytes.
                dataBytes = System.Text.Encoding.UTF8.GetBytes((string)value);
            }
            else if (value is System.Int32)
            {
                int int32Bytes = (System.Int32)value;
                dataBytes = new byte[4];

                // Little-endian layout: 0x01020304 becomes { 0x04, 0x03, 0x02, 0x01 }.
                dataBytes[0] = (byte) ((int32Bytes) & 0x000000FF); // lowest order bits
                dataBytes[1] = (byte) ((int32Bytes) >> 8 & 0x000000FF);
                dataBytes[2] = (byte) ((int32Bytes) >> 16 & 0x000000FF);
                dataBytes[3] = (byte) ((int32Bytes) >> 24 & 0x000000FF); // highest order bits
            }

            // Any other type, such as long, double or DateTime, has no byte form here.
            if (dataBytes == null)
            {
                throw new System.InvalidCastException("Unable to cast value to a byte array.");
            }

            if (buffer != null)
            {
                // Copies the smaller of length and the bytes left after dataOffset. With 10 bytes,
                // dataOffset 8 and length 5, it copies 2 and returns 2; a dataOffset at or past
                // the end copies nothing and returns 0. The buffer must have numBytes free from
                // bufferOffset, or Array.Copy throws.
                long numBytes = length <= dataBytes.Length - dataOffset ? length : dataBytes.Length - dataOffset;
                if (numBytes > 0) 
                {
                    System.Array.Copy(dataBytes, dataOffset, buffer, bufferOffset, numBytes);
                }
                return (numBytes > 0) ? numBytes : 0;
            }
            // With no buffer the full length is returned, whatever dataOffset is.
            return dataBytes.Length;
        }

        ///<summary>
        /// Gets the column located at the specified index as a Char.
        ///</summary>
        public override char GetChar(int ordinal)
        {
            // First character of the string form, so the number 42 gives '4'.
            string item = GetValue(ordinal).ToString();
            if (item.Length > 0)
            {
                return item[0];
            }
            return (char)GetValue(ordinal);
        }

        ///<summary>
        /// Reads a stream of characters from the specified column, starting at
        /// location indicated by dataIndex, into the buffer, starting at
        /// the location indicated by bufferIndex.
        ///</summary>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            char[] dataChars = null;
            object value = m_resultset[m_nPos, ordinal];

            // If the value is a FetchKey, fetch the real value 
            // unless we only want to know the total size of the
            // LONGVARBINARY column...
            // if (buffer == null) then this fetch is needed
            // to find the value size.
            if (value != null
                &&
                value is FetchKey
                &&
                buffer != null && length > 0)
            {
                value = ((FetchKey) value).GetValue(m_connection);
                m_resultset.ReplaceValue(m_nPos, ordinal, value);
            }

            // If sql returned a FETCHKEY object, this is a long value
            // (e.g., LONGVARCHAR or LONGVARBINARY) that was fetched on 
            // demand.  If buffer==null, the caller has only requested the
            // number of bytes in the field, and, in fact, has not even
            // ever fetched the field (since there would be no reason for 
            // that.)  Return the total size of the field.
            if (value is FetchKey)
            {
                if (buffer == null || length < 1)
                    return m_resultset.GetDataSize(m_nPos, ordinal);
            }

            if (value == null)
            {
                dataChars = new char[0];
            }
            if (value is string)
            {
                dataChars = ((string)value).ToCharArray();
            }
            else if (value != null)
            {
                dataChars = value.ToString().ToCharArray();
            }

            if (dataChars == null)
            {
                throw new System.InvalidCastException("Unable to cast value to a character array.");
            }

            if (buffer != null)
            {
                // Same clamp as GetBytes, counted in chars. With 5 chars, dataOffset 3 and length
                // 10, it copies 2.
                long numchars = length <= dataChars.Length - dataOffset ? length : dataChars.Length - dataOffset;
                if (numchars > 0)
                {
                    System.Array.Copy(dataChars, dataOffset, buffer, bufferOffset, numchars);
                }
                return (numchars > 0) ? numchars : 0;
            }
            return dataChars.Length;
        }

        ///<summary>
        /// Gets the name of the source data type.
        ///</summary>
        public override string GetDataTypeName(int ordinal)
        {
            TripSqlResultSet.MetaData smd = m_resultset.GetColumnInfo(ordinal);
            return smd.tripSqlType.ToString();
        }

        ///<summary>
        /// Gets the column located at the specified index as a DateTime type.
        ///</summary>
        public override DateTime GetDateTime(int ordinal)
        {
            try
            {
                // Only a boxed DateTime passes; strings are not parsed.
                return (DateTime)GetValue(ordinal);
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a DateTime.", ex);
            }
        }

        ///<summary>
        /// Gets the column located at the specified index as a Decimal type.
        ///</summary>
        public override decimal GetDecimal(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);

                // Binary floating values convert numerically. NaN or infinity cannot become a
                // decimal and ends up as InvalidCastException.
                if (value is double || value is float)
                {
                    return (decimal)Convert.ToDouble(value);
                }
                else
                {
                    // Everything else is parsed from its current-culture string form.
                    return Decimal.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a decimal.", ex);
            }
        }

        ///<summary>
        /// Gets the column located at the specified index as a Double type.
        ///</summary>
        public override double GetDouble(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if (value is double)
                {
                    return (double)value;
                }
                else
                {
                    return Double.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a double.", ex);
            }
        }

        ///<summary>
        /// Enumerating the rows through an IEnumerator is not supported.
        ///</summary>
        public override IEnumerator GetEnumerator()
        {
            throw new NotSupportedException();
        }

        ///<summary>
        /// Gets the Type that is the data type of the object.
        ///</summary>
        public override Type GetFieldType(int ordinal)
        {
            return m_resultset.GetColumnInfo(ordinal).type;
        }

        ///<summary>
        /// Gets the System.Single at the specified column index.
        ///</summary>
        public override float GetFloat(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if ( value is float )
                {
                    return (float) value;
                }
                else if (value is double)
                {
                    // Narrowing: a double beyond float range becomes infinity, and precision drops
                    // to about 7 digits.
                    return (float)((double)value);
                }
                else
                {
                    return float.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a float.", ex);
            }
        }

        ///<summary>
        /// Returns the GUID value of the specified field.
        ///</summary>
        public override Guid GetGuid(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if (value is Guid)
                {
                    return (Guid)value;
                }
                else if (value is string)
                {
                    // The text must be in a format the Guid constructor accepts; anything else is
                    // rethrown as InvalidCastException.
                    return new Guid((string)value);
                }
                else
                {
                    return new Guid(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to a Guid.", ex);
            }
        }

        ///<summary>
        /// Gets the 16-bit signed integer value of the specified field.
        ///</summary>
        public override Int16 GetInt16(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if (value is int)
                {
                    // An int is narrowed by cast; text must parse within Int16 range or it throws.
                    return (Int16) ((int) value);
                }
                else if (value is string)
                {
                    return Int16.Parse((string)value);
                }
                else
                {
                    return Int16.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to an Int16.", ex);
            }
        }

        ///<summary>
        ///  Gets the 32-bit signed integer value of the specified field.
        ///</summary>
        public override int GetInt32(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if (value is int)
                {
                    return (Int32) value;
                }
                else if (value is string)
                {
                    return Int32.Parse((string)value);
                }
                else
                {
                    return Int32.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to an Int32.", ex);
            }
        }

        ///<summary>
        /// Gets the 64-bit signed integer value of the specified field.
        ///</summary>
        public override long GetInt64(int ordinal)
        {
            try
            {
                object value = GetValue(ordinal);
                if (value is int)
                {
                    return (Int32) value;
                }
                else if (value is double)
                {
                    // Truncates toward zero: 2.9 gives 2, and -2.9 gives -2.
                    return (Int64) ((double) value);
                }
                else if (value is string)
                {
                    return Int64.Parse((string)value);
                }
                else
                {
                    return Int64.Parse(value.ToString());
                }
            }
            catch(Exception ex)
            {
                throw new System.InvalidCastException("Unable to cast value to an Int32.", ex);
            }
        }

        ///<summary>
        /// Gets the name for the field to find.
        ///</summary>
        public override string GetName(int ordinal)
        {
            return m_resultset.GetColumnInfo(ordinal).name;
        }

        ///<summary>
        /// Gets the ordinal of the column that corresponds to the specified name.
        ///</summary>
        public override int GetOrdinal(string name)
        {
            // Linear search, ignoring case, width and kana type under the current culture. The
            // first match wins, so "Id" finds "ID".
            for (int n = 0; n < m_resultset.ColCount; n++)
            {
                if ( _cultureAwareCompare(name, m_resultset.GetColumnInfo(n).name) == 0 )
                {
                    return n;
                }
            }
            // A missing name throws IndexOutOfRangeException, as DbDataReader callers expect.
            throw new IndexOutOfRangeException("Could not find specified column in results");
        }

        ///<summary>
        /// Returns a DataTable that describes the column metadata of the TripSqlDataReader.
        ///</summary>
        public override DataTable GetSchemaTable()
        {
            DataTable dtSchemaTable = new DataTable("SchemaTable");
            dtSchemaTable.Locale = System.Globalization.CultureInfo.InvariantCulture;

            dtSchemaTable.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(Int32));
            dtSchemaTable.Columns.Add(SchemaTableColumn.ColumnSize, typeof(Int32));
            dtSchemaTable.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(Int16));
            dtSchemaTable.Columns.Add(SchemaTableColumn.NumericScale, typeof(Int16));
            dtSchemaTable.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.BaseServerName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.BaseCatalogName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            dtSchemaTable.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            dtSchemaTable.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableColumn.ProviderType, typeof(Int32));
            dtSchemaTable.Columns.Add(SchemaTableColumn.IsAliased, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.IsHidden, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.ProviderSpecificDataType, typeof(Type));
            dtSchemaTable.Columns.Add(SchemaTableOptionalColumn.DefaultValue, typeof(object));
            dtSchemaTable.Columns.Add("DataTypeName", typeof(string)); // SqlServer specific

            // Load mode suspends notifications and index upkeep while rows are added; EndLoadData
            // restores them.
            dtSchemaTable.BeginLoadData();
            DataRow schemaRow;

            // Loop thru the columns
            for (int i=0; i<m_resultset.ColCount; i++)
            {
                // Get the schema meta-data 
                TripSqlResultSet.MetaData smd = m_resultset.GetColumnInfo(i);

                // Create new schema row
                schemaRow = dtSchemaTable.NewRow();
                // The label wins; an empty label falls back to the column name.
                schemaRow[SchemaTableColumn.ColumnName] = (smd.label.Length == 0 ? smd.name : smd.label);
                schemaRow[SchemaTableColumn.ColumnOrdinal] = i;
                schemaRow[SchemaTableColumn.ColumnSize] = smd.maxSize;
                // Precision 19 and scale 4 are reported for every column, numeric or not.
                schemaRow[SchemaTableColumn.NumericPrecision] = 19;
                schemaRow[SchemaTableColumn.NumericScale] = 4;
                schemaRow[SchemaTableColumn.ProviderType] = smd.tripSqlType;
                schemaRow[SchemaTableColumn.IsLong] = false;
                schemaRow[SchemaTableColumn.AllowDBNull] = true;
                schemaRow[SchemaTableOptionalColumn.IsReadOnly] = false;
                schemaRow[SchemaTableOptionalColumn.IsRowVersion] = false;
                schemaRow[SchemaTableColumn.IsUnique] = false;
                schemaRow[SchemaTableColumn.IsKey] = smd.primary;
                schemaRow[SchemaTableOptionalColumn.IsAutoIncrement] = false;
                schemaRow[SchemaTableColumn.DataType] = TripSqlTypeInfo.GetSystemType(smd.tripSqlType);
                schemaRow[SchemaTableOptionalColumn.IsHidden] = false;
                schemaRow["DataTypeName"] = TripSqlTypeInfo.GetName(smd.tripSqlType);
                schemaRow[SchemaTableColumn.BaseColumnName] = smd.name;
                // Needs the connection; the catalog reported is the connection's user name.
                schemaRow[SchemaTableOptionalColumn.BaseCatalogName] = this.m_connection.UserName;
                schemaRow[SchemaTableColumn.BaseTableName] = smd.table;
                // Find out if our column name / label is a database expression
                schemaRow[SchemaTableColumn.IsExpression] = (smd.name.IndexOf("(") < 0 ? false : true);
                // Find out if this column has an alias
                schemaRow[SchemaTableColumn.IsAliased] = (_cultureAwareCompare(smd.name, smd.label) == 0 ? false : true);
                schemaRow[SchemaTableColumn.BaseSchemaName] = "";

                // IsExpression is set for any name containing "(". IsAliased is set whenever name
                // and label differ under the GetOrdinal comparison, so an empty label counts as an
                // alias.
                dtSchemaTable.Rows.Add(schemaRow);
            } // done

            // Commit changes...
            dtSchemaTable.AcceptChanges();
            // AcceptChanges runs first, so the rows come back Unchanged rather than Added.
            dtSchemaTable.EndLoadData();

            return dtSchemaTable;
        }

        ///<summary>
        /// Gets the column located at the specified index as a String.
        ///</summary>
        public override string GetString(int ordinal)
        {
            object value = GetValue(ordinal);
            if ( value is string )
            {
                return (string) value;
            }
            // Non-string values come back as their ToString text, and DBNull gives an empty
            // string.
            return value.ToString();
        }

        ///<summary>
        /// Gets the value at the specified column index.
        ///</summary>
        public override object GetValue(int ordinal)
        {
            object value = m_resultset[m_nPos, ordinal];
            // A FetchKey marks a long value that has not been fetched yet. It is fetched through
            // the connection on first access and written back into the result set, so later reads
            // of that cell get the value without another fetch.
            if ( value != null && value is FetchKey )
            {
                value = ((FetchKey) value).GetValue(m_connection);
                m_resultset.ReplaceValue(m_nPos, ordinal, value);
            }
            return value;
        }

        ///<summary>
        /// Gets all the attribute columns in the collection for the current row.
        ///</summary>
        public override int GetValues(object[] values)
        {
            int n = 0;
            // Fills the smaller of values.Length and FieldCount, resolving FetchKeys as GetValue
            // does, and returns that count. Slots beyond it are left untouched.
            for ( int i=0; n<values.Length && i < m_resultset.ColCount; n++, i++)
            {
                values[n] = GetValue(i);
            }
            return n;
        }

        ///<summary>
        /// Gets a value that indicates whether the TripSqlDataReader contains one or more rows.
        ///</summary>
        public override bool HasRows
        {
            get
            {
                // Uses the total row count, not the loaded block or the cursor, so it stays true
                // after all rows are read.
                return (m_resultset.RowCount > 0 ? true : false);
            }
        }

        ///<summary>
        /// Gets a value that indicates whether the TripSqlDataReader is closed.
        ///</summary>
        public override bool IsClosed
        {
            get
            {
                return !m_fOpen;
            }
        }

        ///<summary>
        /// Return whether the specified field is set to null.
        ///</summary>
        public override bool IsDBNull(int ordinal)
        {
            // Reads the raw cell without resolving a FetchKey, so a deferred long value is never
            // reported as null. Only DBNull counts; a plain null cell does not.
            return (m_resultset[m_nPos, ordinal] == System.DBNull.Value);
        }

        ///<summary>
        /// Advances the data reader to the next result, when reading the results of batch Transact-SQL statements.
        ///</summary>
        public override bool NextResult()
        {
            return false; // false, there is no next result
        }

        ///<summary>
        /// Advances the TripSqlDataReader to the next record.
        ///</summary>
        public override bool Read()
        {
            // Rows arrive in blocks. The next block is requested only when the next row exists in
            // the total RowCount but lies past LastInBlock, the last row loaded so far. For
            // example, with RowCount 250 and LastInBlock 99, stepping from row 99 to row 100
            // re-runs the same Sql for block Block+1, using the connection's block size.
            if (m_nPos + 1 < m_resultset.RowCount && m_nPos + 1 > m_resultset.LastInBlock)
            {
                TripSqlResult blockresult = m_connection.Api.ExecSQL(m_resultset.Sql, m_connection.GetBlockSize(), m_resultset.Block + 1);
                if (blockresult.Succeeded)
                {
                    ResultParser p = new ResultParser(m_connection);
                    p.Parse(this.m_resultset, blockresult);
                    // Block advances only after a successful parse. On failure the exception
                    // leaves both the block number and the cursor unchanged, so calling Read again
                    // requests the same block.
                    this.m_resultset.Block += 1;
                }
                else
                {
                    throw new TripAdoException(blockresult.ReturnMsg);
                }
            }
            // The cursor keeps moving past the end, so every Read after the last row returns false
            // again.
            m_nPos++;
            if (m_nPos >= m_resultset.RowCount)
            {
                return false;
            }
            return true;
        }

        ///<summary>
        /// Gets the number of rows changed, inserted, or deleted by execution of the Transact-SQL statement.
        ///</summary>
        public override int RecordsAffected
        {
            get
            {
                int n = 0;
                if (m_resultset.StatementType == TripSqlResultSet.StmtType.SELECT)
                {
                    n = -1; // not available in TRIP...
                }
                else if (m_resultset.StatementType == TripSqlResultSet.StmtType.INSERT ||
                    m_resultset.StatementType == TripSqlResultSet.StmtType.UPDATE ||
                    m_resultset.StatementType == TripSqlResultSet.StmtType.DELETE)
                {
                    if (m_resultset.RowCount > 0)
                    {
                        // For INSERT, UPDATE and DELETE the count is the first cell of the first
                        // row, which must be a boxed int or the unboxing cast throws. Other
                        // statement types, or no rows, give 0.
                        n = (int) m_resultset[0, 0];
                    }
                }
                return n;
            }
        }

        ///<summary>
        /// Gets the value of the specified column given the column name.
        ///</summary>
        public override Object this[string name]
        {
            get
            {
                return GetValue(GetOrdinal(name));
            }
        }

        ///<summary>
        /// Gets the value of the specified column in its native format given the column ordinal.
        ///</summary>
        public override Object this[int ordinal]
        {
            get
            {
                return GetValue(ordinal);
            }
        }

        ////<summary>
        /// cultureAwareCompare does a culture aware compare on strings.
        ///</summary>
        private int _cultureAwareCompare(string strA, string strB)
        {
            // CurrentCulture makes matching depend on the thread's culture. In Turkish, for
            // example, "i" and "I" do not match.
            return CultureInfo.CurrentCulture.CompareInfo.Compare(strA, strB, CompareOptions.IgnoreKanaType | CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth);
        }
    }
} // end of namespace ValroDex.Trip.Ado.Sql
