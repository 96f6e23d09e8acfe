/*
 * Classifies one engine response held in a TripSqlResult as a data object, fault, success message,
 * named property or result set. For result sets it fills a TripSqlResultSet with column metadata
 * and cell values. Each constructor records the connection's text encoding and, where given, the
 * command behavior, then Parse resets the per-response fields through InitBlock and reads the XML
 * once with a forward-only reader. A hand-written state machine follows the nesting: a start
 * element moves one level deeper, the matching end element moves back and commits what was
 * gathered, and text nodes are appended or stored according to the current state. Callers read the
 * outcome through ResultType and ResultSet.
 */
#region Using Directives

using System;
using System.Text;
using System.Xml;
using System.Data;
using System.IO;

using ValroDex.Trip.Ado;
using ValroDex.Trip.Ado.Sql;

#endregion

namespace ValroDex.Trip.Sqlengine.Api
{

#region Class ResultParser ------------------------------------------------

/// <summary>
/// A text-parser for the various API-messages sent by the Engine.
/// </summary>
class ResultParser
  {
  #region internal data

  /// <summary>
  /// The response being parsed; Parse refuses to run while it is null.
  /// </summary>
  TripSqlResult m_sqlResult;
  /// <summary>
  /// Outcome of the last parse; it stays RST_INVALID until a recognised element closes, or until
  /// the response turns out to be a data object or empty.
  /// </summary>
  EResultType m_type;
  /// <summary>
  /// Statement text handed to a newly created result set; when a paged cursor is continued it is
  /// taken from the existing set instead.
  /// </summary>
  string m_sql;

  /// <summary>
  /// Set for an empty response, or built as a TripSqlException from the fault's code, context,
  /// source and text when a Fault element closes.
  /// </summary>
  TripAdoException m_fault;

  /// <summary>
  /// Concatenated text of a Success element.
  /// </summary>
  string m_strSuccessMsg;

  /// <summary>
  /// Name and text of a top-level property element, built when that element closes.
  /// </summary>
  TripSqlParameter m_property;

  /// <summary>
  /// Target of FillColumn, FillCell and FinishRow; either supplied by the caller or created when
  /// ResultSetMetaData is met.
  /// </summary>
  TripSqlResultSet m_resultSet;
  
  /// <summary>
  /// Only the SchemaOnly and SingleRow flags are tested, and both only to stop reading early.
  /// </summary>
  CommandBehavior m_behavior;
  
  /// <summary>
  /// Turns base64-decoded bytes of LONG VARCHAR columns back into text.
  /// </summary>
  Encoding m_enc;

  /// <summary>
  /// Parser position in the XML tree; the trailing comments name the element each state lives
  /// inside. Empty elements never enter a state, because the reader reports no end element for
  /// them.
  /// </summary>
  enum EParseState
    {
    FSM_NONE,

    FSM_IN_SUCCESS,           // Parent=SQLResult
    FSM_IN_FAULT,             // Parent=SQLResult
    FSM_IN_PROPERTY,          // Parent=SQLResult

    FSM_IN_RESULTSET,         // Parent=SQLResult
    FSM_IN_RS_METADATA,       // Parent=ResultSet
    FSM_IN_RS_METADATA_COLUMN,// Parent=ResultSetMetaData
    FSM_IN_RS_DATA,           // Parent=ResultSet
    FSM_IN_RS_DATA_ROW,       // Parent=ResultSetData
    FSM_IN_RS_DATA_ROW_COLUMN, // Parent=Row
    FSM_IN_RS_DATA_ROW_COLUMN_VALUE, // Parent=RowColumn
    };

  #endregion
  #region Public constants

  /// <summary>
  /// Kind of response found; RST_OBJECT means the payload is raw object bytes, not XML.
  /// </summary>
  public enum EResultType
    {
    RST_INVALID,
    RST_FAULT,
    RST_SUCCESS,
    RST_PROPERTY,
    RST_RESULTSET,
    RST_OBJECT  
    };

  #endregion

  #region Constructor

  /// <summary>
  /// Parses straight away, so the result is available as soon as construction returns.
  /// </summary>
  public ResultParser(TripSqlConnection conn, string statement, TripSqlResult sqlResult, CommandBehavior behavior)
    {
    m_enc = conn.GetEncoding();
    m_behavior = behavior;
    Parse(statement, sqlResult);
    }

   /// <summary>
   /// Continues a paged cursor: rows of the next block go into the set the caller already holds,
   /// and no behavior flags apply.
   /// </summary>
   public ResultParser(TripSqlConnection conn, TripSqlResult sqlResult, TripSqlResultSet existingSet)
    {
    m_enc = conn.GetEncoding();
    m_behavior = CommandBehavior.Default;
     Parse(existingSet, sqlResult);
    }

   /// <summary>
   /// Only prepares an empty parser; m_behavior keeps the zero value CommandBehavior.Default, so a
   /// later Parse never stops early.
   /// </summary>
   public ResultParser(TripSqlConnection conn)
    {
    m_enc = conn.GetEncoding();
    InitBlock();
    }
   
  /// <summary>
  /// Clears everything from a previous parse so one instance can be reused; m_behavior and m_enc
  /// are left alone because they come from the command and connection.
  /// </summary>
  void InitBlock()
    {
    m_sqlResult = null;
    m_fault = null;
    m_sql="";
    m_strSuccessMsg = "";
    m_resultSet = null;
    m_property = null;
    m_type = EResultType.RST_INVALID;
    }
  #endregion

  #region Public properties

  public EResultType ResultType { get { return m_type; } }
  public TripSqlResultSet ResultSet { get { return m_resultSet; } }
  
  #endregion

  /// <summary>
  /// Called to parse the xml data returned from the TRIPsql Engine
  /// reusing an existing resultset
  /// </summary>
  /// <param name="sqlResult">The result returned from the TRIPsql engine</param>
  /// <param name="existingSet">An existing set (paged cursor)</param>
  public void Parse(TripSqlResultSet existingSet, TripSqlResult sqlResult)
    {
    // Presetting m_resultSet makes the metadata step update only RowCount instead of creating a
    // new set.
    InitBlock();
    m_sqlResult = sqlResult;
    m_sql = existingSet.Sql;
    m_resultSet = existingSet;
    Parse();
    }

  /// <summary>
  /// Called to parse the xml data returned from the TRIPsql Engine
  /// </summary>
  /// <param name="statement">The SQL statement which produced the result</param>
  /// <param name="sqlResult">The result returned from the TRIPsql engine</param>
  public void Parse(string statement, TripSqlResult sqlResult)
    {
    InitBlock();      
    m_sqlResult = sqlResult;
    m_sql = statement;
    Parse();
    }

  /// <summary>
  /// Works on whatever m_sqlResult holds and does not reset earlier state itself; the two overloads
  /// above call InitBlock first.
  /// </summary>
  public void Parse()
    {
    if (m_sqlResult == null)
      throw new TripAdoException("No result data to parse.");

    // Object payloads are not parsed; the caller reads them through TripSqlResult.DataObject.
    if (m_sqlResult.IsDataObject)
      {
      m_type = EResultType.RST_OBJECT;
      return;
      }

    // Size is zero for both a null and an empty buffer. Such a response becomes a fault whose
    // message prefers the engine's return message, e.g. a return message of 'Error #4' gives
    // 'TRIPsql invocation error: Error #4'.
    if (m_sqlResult.Size == 0)
      {
      m_type = EResultType.RST_FAULT;
      if (m_sqlResult.ReturnMsg.Length > 0)
          m_fault = new TripAdoException("TRIPsql invocation error: " + m_sqlResult.ReturnMsg);
      else
          m_fault = new TripAdoException("Empty response from the TRIPsql Engine.");
      return;
      }

    // Clearing XmlResolver keeps DTDs or external entities referenced by the response from being
    // fetched.
    XmlTextReader sr = new XmlTextReader(new MemoryStream(m_sqlResult.Xml));
    sr.XmlResolver = null;

    // The locals below are gathered while inside an element and consumed when it closes or when a
    // cell is filled.
    EParseState state = EParseState.FSM_NONE;
    string strAttrValue;
    int nFaultCode = 0;
    string strFaultContext = "";
    string strFaultSource = "";
    string strFaultText = "";

    string strPropName = "";
    string strPropValue = "";

    string strStmtType = "";
    string strColEncoding = null;
    string strFetchKey = null;

    int nRowCount = 0;
    int nColumnCount = 0;

    int nRow = 0;
    int nCol = 0;
   
    bool isNull = false;
    bool done = false;
    int dataSize = 0;

    int numOfValues = 0;

    // done lets SchemaOnly and SingleRow end the loop early; the rest of the XML is then never
    // read.
    while (!done && sr.Read())
      {
      switch (sr.NodeType)
        {
        case XmlNodeType.Element:
          {
          // Top-level elements are recognised only in FSM_NONE, so the same names nested elsewhere
          // do not restart the machine. An empty Success element therefore leaves m_type at
          // RST_INVALID.
          if (state == EParseState.FSM_NONE && sr.Name.Equals("Success"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_SUCCESS;
            }

          else if (state == EParseState.FSM_NONE && sr.Name.Equals("Fault"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_FAULT;

            // Attributes are read even for an empty Fault, but the exception is only built when a
            // Fault end element arrives. faultCode must be an integer, or int.Parse throws.
            if (sr.HasAttributes)
              {
              if ((strAttrValue = sr.GetAttribute("faultCode")) != null)
                nFaultCode = int.Parse(strAttrValue);
              if ((strAttrValue = sr.GetAttribute("faultSource")) != null)
                strFaultSource = strAttrValue;
              if ((strAttrValue = sr.GetAttribute("faultContext")) != null)
                strFaultContext = strAttrValue;
              }
            }

          else if (state == EParseState.FSM_NONE && sr.Name.Equals("property"))
            {
            // A property without a name attribute is skipped. With a name, its value is the
            // concatenated text collected until the element closes.
            if ((strPropName = sr.GetAttribute("name")) != null)
              {
              if (!sr.IsEmptyElement)
                state = EParseState.FSM_IN_PROPERTY;
              }
            }

          else if (state == EParseState.FSM_NONE && sr.Name.Equals("ResultSet"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_RESULTSET;
            }

          /////////////////////////////////////////////////////////////////////

          else if (state == EParseState.FSM_IN_RESULTSET && sr.Name.Equals("ResultSetMetaData"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_RS_METADATA;

            // Missing attributes keep the defaults above: an empty statement type and zero counts.
            if ((strAttrValue = sr.GetAttribute("statementType")) != null)
              strStmtType = strAttrValue;

            if ((strAttrValue = sr.GetAttribute("columnCount")) != null)
              nColumnCount = int.Parse(strAttrValue);
            
            if ((strAttrValue = sr.GetAttribute("rowCount")) != null)
              nRowCount = int.Parse(strAttrValue);

            // A new set is sized from columnCount and rowCount; a supplied paged set keeps its
            // columns and only takes the new rowCount.
            if (m_resultSet == null)
              {
              m_resultSet = new TripSqlResultSet(m_sqlResult.Toolkit, strStmtType, m_sql, nColumnCount, nRowCount);
              }
            else
              {
              m_resultSet.RowCount = nRowCount;
              }
            }

          else if (state == EParseState.FSM_IN_RESULTSET && sr.Name.Equals("ResultSetData"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_RS_DATA;
            }

          /////////////////////////////////////////////////////////////////////

          else if (state == EParseState.FSM_IN_RS_METADATA && sr.Name.Equals("ColumnMetaData"))
            {
            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_RS_METADATA_COLUMN;

            // Column IDs are 1-based in the XML and 0-based in the set, e.g. ID 3 fills slot 2. A
            // missing or non-numeric ID throws.
            int nFieldId = int.Parse(sr.GetAttribute("ID")) - 1;
            string strFieldNameForData = sr.GetAttribute("columnName");
            TripSqlType ncolType = TripSqlType.Null;
            int nMaxLength = 255;
            bool bIsNullable = true;
            bool bIsPrimaryKey = false;
            // The data name is always columnName; the display name is columnLabel when present.
            string strFieldName = strFieldNameForData;
            string strTableName = "";

            if ((strAttrValue = sr.GetAttribute("columnLabel")) != null)
              strFieldName = strAttrValue;

            // Only the listed type names are mapped exactly; any other or missing columnType is
            // treated as VarChar.
            if ((strAttrValue = sr.GetAttribute("columnType")) != null)
              {
              if (strAttrValue.Equals("INTEGER"))
                ncolType = TripSqlType.Int;
              else if (strAttrValue.Equals("NUMERIC"))
                ncolType = TripSqlType.Float;
              else if (strAttrValue.Equals("DATE"))
                ncolType = TripSqlType.Date;
              else if (strAttrValue.Equals("TIME"))
                ncolType = TripSqlType.Time;
              else if (strAttrValue.Equals("LONG VARCHAR"))
                ncolType = TripSqlType.LongVarChar;
              else if (strAttrValue.Equals("LONG VARBINARY"))
                ncolType = TripSqlType.LongVarBinary;
              else
                ncolType = TripSqlType.VarChar;
              }
            else
              {
              ncolType = TripSqlType.VarChar;
              }

            // An absent isNullable means nullable, and any value other than exactly 'true' means
            // not nullable. isPrimaryKey below works the other way round and defaults to false.
            if ((strAttrValue = sr.GetAttribute("isNullable")) != null)
              bIsNullable = strAttrValue.Equals("true");
            else
              bIsNullable = true;

            // maxLength falls back to 255 when absent.
            if ((strAttrValue = sr.GetAttribute("maxLength")) != null)
              nMaxLength = int.Parse(strAttrValue);

            if ((strAttrValue = sr.GetAttribute("isPrimaryKey")) != null)
              bIsPrimaryKey = strAttrValue.Equals("true");
            else
              bIsPrimaryKey = false;

            if ((strAttrValue = sr.GetAttribute("tableName")) != null)
              strTableName = strAttrValue;

            // The column is stored on the start tag, so it relies on ResultSetMetaData having come
            // first to create or supply m_resultSet.
            m_resultSet.FillColumn(nFieldId, strTableName, strFieldNameForData, strFieldName, ncolType, nMaxLength, bIsNullable, bIsPrimaryKey);
            }

          /////////////////////////////////////////////////////////////////////

          else if (state == EParseState.FSM_IN_RS_DATA && sr.Name.Equals("Row"))
            {
            // rowNumber is 1-based; nRow - 1 indexes every cell of the row and the FinishRow call.
            nRow = int.Parse(sr.GetAttribute("rowNumber"));

            if (!sr.IsEmptyElement)
              state = EParseState.FSM_IN_RS_DATA_ROW;
            }

          else if (state == EParseState.FSM_IN_RS_DATA_ROW && sr.Name.Equals("Column"))
            {
            // Get the column identifier
            nCol = int.Parse(sr.GetAttribute("ID"));

            // Check for a null
            if ((strAttrValue = sr.GetAttribute("null")) != null)
              isNull = strAttrValue.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            else
              isNull = false;

            // Reset for each column so a previous column's size is not carried over; TryParse also
            // leaves 0 for a non-numeric value.
            dataSize = 0;

            // Get the size of the data (only supplied for base64)
            if ((strAttrValue = sr.GetAttribute("datasize")) != null)
              int.TryParse(strAttrValue, out dataSize);

            // Get the fetchkey (having this attribute means that the data is stored on the server)
            strFetchKey = sr.GetAttribute("fetchKey");
            // Kept until the column closes, where a value of base64 triggers decoding.
            strColEncoding = sr.GetAttribute("encoding");

            // Counts this column's P children; only the first one's text is stored.
            numOfValues = 0;

            if (!sr.IsEmptyElement)
              {
              state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN;
              }

            // A null column is stored as DBNull at once, and text inside its P children is then
            // ignored.
            if (isNull)
              m_resultSet.FillCell(nRow - 1, nCol - 1, DBNull.Value, dataSize);

            else if (sr.IsEmptyElement)
              {
              // An empty column with a fetchKey attribute holds its data on the server, so the
              // cell gets a FetchKey carrying the key, the column's type and the encoding instead
              // of a value. Without a key the cell becomes an empty string.
              if (strFetchKey != null)
                {
                // Create a new object of the same type as the column.
                FetchKey fk = new FetchKey(strFetchKey, m_resultSet.GetColumnInfo(nCol - 1).tripSqlType, strColEncoding);
                m_resultSet.FillCell(nRow - 1, nCol - 1, fk, dataSize);
                }
              else
                m_resultSet.FillCell(nRow - 1, nCol - 1, "", dataSize);
              }
            }

          /////////////////////////////////////////////////////////////////////

          else if (state == EParseState.FSM_IN_RS_DATA_ROW_COLUMN && sr.Name.Equals("P"))
            {
            // Counted even for empty P elements, so if the first P is empty, later P text is never
            // stored.
            numOfValues++;

            if (!sr.IsEmptyElement)
              {
              state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE;
              }
            }
          }
          break;

        // The state alone identifies which element is closing; element names are checked only
        // where two different closings are possible.
        case XmlNodeType.EndElement:
          {
          switch (state)
            {
            //////////////////////////////////////////////

            case EParseState.FSM_IN_FAULT:
              // The fault text was collected from text nodes while inside the element.
              state = EParseState.FSM_NONE;
              m_type = EResultType.RST_FAULT;
              m_fault = new TripSqlException(nFaultCode, strFaultContext, strFaultSource, strFaultText);
              break;

            case EParseState.FSM_IN_SUCCESS:
              state = EParseState.FSM_NONE;
              m_type = EResultType.RST_SUCCESS;
              break;

            case EParseState.FSM_IN_PROPERTY:
              state = EParseState.FSM_NONE;
              m_type = EResultType.RST_PROPERTY;
              m_property = new TripSqlParameter(strPropName, strPropValue);
              break;

            case EParseState.FSM_IN_RESULTSET:
              state = EParseState.FSM_NONE;
              m_type = EResultType.RST_RESULTSET;
              break;

            //////////////////////////////////////////////

            case EParseState.FSM_IN_RS_DATA_ROW_COLUMN:
              // The raw base64 text stored during the text step is decoded here. Only string cells
              // are touched, so DBNull and FetchKey cells pass through. LONG VARBINARY becomes a
              // byte array and LONG VARCHAR becomes text through the connection encoding. Other
              // types are stored back as the base64 string. The existing data size is kept in
              // every case.
              if (strColEncoding != null && strColEncoding.Equals("base64"))
                {
                Object o = m_resultSet[nRow - 1, nCol - 1];
                if (o != null && (o is string))
                  {
                  TripSqlType ncolType = m_resultSet.GetColumnInfo(nCol - 1).tripSqlType;

                  switch (ncolType)
                    {
                    case TripSqlType.LongVarBinary:
                      o = Convert.FromBase64String((string)o);
                      break;

                    case TripSqlType.LongVarChar:
                      byte[] bytes = Convert.FromBase64String((string)o);
                      o = new string(m_enc.GetChars(bytes));
                      break;
                    }

                  m_resultSet.FillCell(nRow - 1, nCol - 1, o, m_resultSet.GetDataSize(nRow - 1, nCol - 1));
                  }
                }

              // Normally a closing Column returns to the row level; a closing Row seen in this
              // state goes straight back to the data level.
              if (sr.Name.Equals("Row"))
                state = EParseState.FSM_IN_RS_DATA;
              else
                state = EParseState.FSM_IN_RS_DATA_ROW;
              break;

            case EParseState.FSM_IN_RS_METADATA:
              // With SchemaOnly the parse stops once the columns are known, and the set reports no
              // rows.
              if ((m_behavior & CommandBehavior.SchemaOnly) != 0)
                {
                done = true;
                m_resultSet.RowCount = 0;
                }
              
              state = EParseState.FSM_IN_RESULTSET;
              break;

            //////////////////////////////////////////////

            case EParseState.FSM_IN_RS_DATA:
              state = EParseState.FSM_IN_RESULTSET;
              break;

            case EParseState.FSM_IN_RS_DATA_ROW:
              // The row index is 0-based here, matching FillCell.
              m_resultSet.FinishRow(nRow - 1);

              // With SingleRow the parse stops after the row numbered 1, and the set reports one
              // row.
              if (((m_behavior & CommandBehavior.SingleRow) != 0) && (nRow == 1))
                {
                done = true;
                m_resultSet.RowCount = 1;
                }

              state = EParseState.FSM_IN_RS_DATA;
              break;

            case EParseState.FSM_IN_RS_METADATA_COLUMN:
              // A closing ResultSetMetaData seen in this state skips the metadata level.
              if (sr.Name.Equals("ResultSetMetaData"))
                state = EParseState.FSM_IN_RESULTSET;
              else
                state = EParseState.FSM_IN_RS_METADATA;
              break;

            case EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE:
              state = EParseState.FSM_IN_RS_DATA_ROW_COLUMN;
              break;
            }
          //////////////////////////////////////////////
          }
          break;

        // Text may arrive in several nodes, so fault, success and property text is appended rather
        // than replaced.
        case XmlNodeType.Text:
          {
          //////////////////////////////////////////////
          switch (state)
            {
            case EParseState.FSM_IN_FAULT:
              strFaultText += sr.Value;
              break;

            case EParseState.FSM_IN_SUCCESS:
              m_strSuccessMsg += sr.Value;
              break;

            case EParseState.FSM_IN_PROPERTY:
              strPropValue += sr.Value;
              break;

            case EParseState.FSM_IN_RS_DATA_ROW_COLUMN:
              // Text directly inside a Column, without P children, is stored unless it is only
              // whitespace.
              if (sr.Value.Trim().Length > 0)
                m_resultSet.FillCell(nRow - 1, nCol - 1, sr.Value, dataSize, true);
              break;

            case EParseState.FSM_IN_RS_DATA_ROW_COLUMN_VALUE:
              // Only fill if not null and we haven't processed more than one value
              // for the column. We use more than one value when generating list-of-values (LOV)
              // and the data is chunked over a number of P elements.
              if (!isNull && numOfValues == 1)
                m_resultSet.FillCell(nRow - 1, nCol - 1, sr.Value, dataSize, true);
              break;
            }
          //////////////////////////////////////////////
          }
          break;
        }
      }
    }
  }
//**************************************************************************

#endregion
}
