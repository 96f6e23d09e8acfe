using System;
using System.Collections.Generic;
using System.Globalization;
using ValroDex.Trip.Net;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The rows and column metadata of a TRIPsql result, filled block by block
    /// from the engine's answers. Rows are numbered from 0 over the whole result.
    ///</summary>
    internal class TripSqlResultSet
    {
        ///<summary>
        /// The kind of statement that produced the result.
        ///</summary>
        public enum StmtType
        {
            SELECT,
            INSERT,
            UPDATE,
            DELETE,
            OTHER
        }

        ///<summary>
        /// The metadata of a column.
        ///</summary>
        public class MetaData
        {
            public string name;
            public string label;
            public string table;
            public TripSqlType tripSqlType;
            public Type type;
            public int maxSize;
            public bool primary;
            public bool nullable;
        }

        private Toolkit m_api;
        private StmtType m_stmtType;
        private string m_strSql;
        private int m_nRowCount;
        /// <summary>
        /// Block numbers start at 1. LastInBlock is -1 until a row has been finished.
        /// </summary>
        private int m_nBlock = 1;
        private int m_nLastInBlock = -1;
        private MetaData[] m_columns;
        /// <summary>
        /// m_rows and m_dataSizes grow together, one array per row, so a row index serves both.
        /// </summary>
        private List<object[]> m_rows = new List<object[]>();
        private List<int[]> m_dataSizes = new List<int[]>();

        ///<summary>
        /// Initializes a result set of the given size; the first block is block 1.
        ///</summary>
        public TripSqlResultSet(Toolkit api, string statementType, string sql, int columns, int rows)
        {
            m_api = api;
            m_strSql = sql;
            m_nRowCount = rows;
            m_columns = new MetaData[columns];
            // The engine's statement name is matched with case ignored, so "select" gives SELECT.
            // Null or an unknown name gives OTHER.
            if (!Enum.TryParse(statementType, true, out m_stmtType))
            {
                m_stmtType = StmtType.OTHER;
            }
        }

        ///<summary>
        /// Gets or sets the number of rows of the whole result.
        ///</summary>
        public int RowCount
        {
            get { return m_nRowCount; }
            set { m_nRowCount = value; }
        }

        ///<summary>
        /// Gets the number of columns.
        ///</summary>
        public int ColCount
        {
            get { return m_columns.Length; }
        }

        ///<summary>
        /// Gets the statement that produced the result.
        ///</summary>
        public string Sql
        {
            get { return m_strSql; }
        }

        ///<summary>
        /// Gets or sets the number of the last block fetched.
        ///</summary>
        public int Block
        {
            get { return m_nBlock; }
            set { m_nBlock = value; }
        }

        ///<summary>
        /// Gets the last row of the blocks fetched so far (-1 before any).
        ///</summary>
        public int LastInBlock
        {
            get { return m_nLastInBlock; }
        }

        ///<summary>
        /// Gets the kind of statement that produced the result.
        ///</summary>
        public StmtType StatementType
        {
            get { return m_stmtType; }
        }

        ///<summary>
        /// Gets a cell's value.
        ///</summary>
        public object this[int row, int col]
        {
            // Rows exist only up to the highest row passed to FillCell; a row beyond that throws
            // ArgumentOutOfRangeException.
            get { return m_rows[row][col]; }
        }

        ///<summary>
        /// Replaces a cell's value (a long value fetched in place of its key).
        ///</summary>
        public void ReplaceValue(int row, int col, object value)
        {
            m_rows[row][col] = value;
        }

        ///<summary>
        /// Gets the size the engine gave for a cell's data.
        ///</summary>
        public int GetDataSize(int row, int col)
        {
            return m_dataSizes[row][col];
        }

        ///<summary>
        /// Gets a column's metadata.
        ///</summary>
        public MetaData GetColumnInfo(int col)
        {
            return m_columns[col];
        }

        ///<summary>
        /// Sets a column's metadata.
        ///</summary>
        public void FillColumn(int col, string table, string name, string label, TripSqlType tripSqlType, int maxSize, bool nullable, bool primary)
        {
            MetaData md = new MetaData();
            md.name = name;
            md.label = label;
            md.table = table;
            md.tripSqlType = tripSqlType;
            // The CLR type is derived once from the TRIPsql type, when the column is filled.
            md.type = TripSqlTypeInfo.GetSystemType(tripSqlType);
            md.maxSize = maxSize;
            md.nullable = nullable;
            md.primary = primary;
            m_columns[col] = md;
        }

        ///<summary>
        /// Stores a cell's value as given.
        ///</summary>
        public void FillCell(int row, int col, object value, int dataSize)
        {
            // Rows are added on demand up to the given row, so cells may arrive out of order.
            // FillCell(5, ...) on an empty set adds rows 0 to 5, and unfilled cells hold null with
            // size 0. Columns must be sized first, because each row array takes the column count.
            while (m_rows.Count <= row)
            {
                m_rows.Add(new object[m_columns.Length]);
                m_dataSizes.Add(new int[m_columns.Length]);
            }
            m_rows[row][col] = value;
            m_dataSizes[row][col] = dataSize;
        }

        ///<summary>
        /// Stores a cell's text, converted to the column's type when <c>convert</c> is set.
        /// Text that does not read as that type is kept as the engine wrote it.
        ///</summary>
        public void FillCell(int row, int col, string text, int dataSize, bool convert)
        {
            object value = text;
            // Without convert, the text is stored as it is.
            if (convert)
            {
                // Only format and overflow failures are swallowed, leaving the text in the cell,
                // so a numeric column can still hold a string. A null text makes int.Parse throw
                // ArgumentNullException.
                try
                {
                    // Types not listed, such as VarChar and the long types, keep the text.
                    switch (m_columns[col].tripSqlType)
                    {
                        case TripSqlType.Int:
                            // The invariant culture is used, so "3.5" reads as 3.5 whatever the
                            // thread culture.
                            value = int.Parse(text, CultureInfo.InvariantCulture);
                            break;
                        case TripSqlType.Float:
                            value = double.Parse(text, CultureInfo.InvariantCulture);
                            break;
                        case TripSqlType.Date:
                            // Dates are read through the toolkit's date form, not the invariant
                            // culture.
                            value = m_api.GetDateForm().Parse(text);
                            break;
                        case TripSqlType.Time:
                        case TripSqlType.DateTime:
                            value = DateTime.Parse(text, CultureInfo.InvariantCulture);
                            break;
                    }
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            FillCell(row, col, value, dataSize);
        }

        ///<summary>
        /// Marks a row as complete.
        ///</summary>
        public void FinishRow(int row)
        {
            // Only the last finished row is kept, so rows must be finished in ascending order for
            // LastInBlock to mark the end of the fetched rows.
            m_nLastInBlock = row;
        }
    }
}
