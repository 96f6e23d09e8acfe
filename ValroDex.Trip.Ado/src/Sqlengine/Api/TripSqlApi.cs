/*
 * Sends SQL-engine requests through the Toolkit's TdbExport call and wraps each reply in a
 * TripSqlResult. Every request fills a new FilterData with a filter name and its arguments. Calls
 * share no state beyond the Toolkit and the block size read from the connection at construction.
 */
#region Using Directives

using System;
using ValroDex.Trip.Net;
using ValroDex.Trip.Ado;
using ValroDex.Trip.Ado.Sql;

#endregion

namespace ValroDex.Trip.Sqlengine.Api
{
  /// <summary>
  /// A wrapper around the native TRIP Engine API.
  /// </summary>
  class TripSqlApi
  {
  Toolkit m_api;

  int m_blockSize;

  public TripSqlApi(TripSqlConnection conn, Toolkit api)
    {
    m_api = api;
    m_blockSize = conn.GetBlockSize();
    }

  // Execute a sql statement .. returns xml data
  public TripSqlResult ExecSQL(string strSql)
    {
    // The connection's block size doubles as the row limit, starting at block 0.
    return ExecSQL(strSql, m_blockSize, 0);
    }

  public TripSqlResult ExecSQL(string strSql, int nMaxRows)
    {
    return ExecSQL(strSql, nMaxRows, 0);
    }

  // Execute a sql statement .. returns xml data
  public TripSqlResult ExecSQL(string strSql, int nMaxRows, int nBlockNo)
    {
    FilterData r = new FilterData();

    r.filter_arguments = strSql;
    r.arg_length = r.filter_arguments.Length;
    r.filter_options = nMaxRows;
    // Negative block numbers are sent as 0.
    r.blockno = (nBlockNo > 0) ? nBlockNo : 0;
    r.tdb_options = 36;
    r.filter_name = "execsql";
    m_api.TdbExport(r);

    return TripSqlResult.CreateInstance(m_api, r);
    }

  public TripSqlResult getObject(string strFetchKey)
    {
    const char terminator = '\x00';

    FilterData r = new FilterData();

    // The arguments are a KEY=value line followed by a NUL character, and arg_length counts both.
    r.filter_arguments = "FETCHKEY=" + strFetchKey + "\n" + terminator;
    r.arg_length = r.filter_arguments.Length;
    r.filter_name = "sqlgetobject";
    r.tdb_options = 36;
    r.filter_options = 1;

    m_api.TdbExport(r);

    // Marked as a data object, so the reply bytes are read as raw object data rather than parsed
    // as XML.
    return TripSqlResult.CreateInstance(m_api, r, true);
    }

    public TripSqlResult GetTableDescription(string strTable)
    {
    const char terminator = '\x00';

    FilterData r = new FilterData();

    r.filter_arguments = "TABLENAME=" + strTable + "\n" + terminator;
    r.arg_length = r.filter_arguments.Length;
    r.filter_name = "sqlgettabledesc";

    m_api.TdbExport(r);

    return TripSqlResult.CreateInstance(m_api, r);
    }

  public string GetEncoding()
    {
    FilterData r = new FilterData();

    string strEncoding;
    // This default is returned unless TdbExport returns an odd value and the reply buffer decodes;
    // any exception during decoding is swallowed.
    if (m_api.UseUnicode)
        strEncoding = "UTF-8";
    else
        strEncoding = "Windows-1252";

    r.tdb_options = 36;
    r.filter_name = "sqlgetencoding";

    int nRetVal = m_api.TdbExport(r);

    try
      {
      if ((nRetVal & 1) == 1)
        strEncoding = TripAdoConvert.ToString(m_api.GetEncoding(), r.buffer, 0, r.buffer_length);
      }
    catch (Exception)
      {
      }

    return strEncoding;
    }

  }
}
