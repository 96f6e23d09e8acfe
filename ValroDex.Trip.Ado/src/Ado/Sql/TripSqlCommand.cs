using System;
using System.Data;
using System.Text;
using System.Globalization;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data.Common;
using ValroDex.Trip.Sqlengine.Api;

namespace ValroDex.Trip.Ado.Sql
{
		////<summary>
		/// Represents a Transact-SQL statement to execute against a Trip Sql engine server.
		///</summary>
		public sealed class TripSqlCommand : DbCommand
		{
				////<summary>
				/// Defines DesignTimeVisible property.
				///</summary>
				private bool m_bDesignVisible;
				////<summary>
				/// connection
				///</summary>
				private TripSqlConnection m_connection;
				////<summary>
				/// txn
				///</summary>
				private TripSqlTransaction m_txn;
				////<summary>
				/// strCmdText
				///</summary>
				private string m_strCmdText;
				////<summary>
				/// strPreparedCmd
				///</summary>
				private string m_strPreparedCmd = "";
				////<summary>
				/// updatedRowSource
				///</summary>
				private UpdateRowSource m_updatedRowSource;
				////<summary>
				/// parameters
				///</summary>
				private TripSqlParameterCollection m_parameters = new TripSqlParameterCollection();

				////<summary>
				/// Instantiate a new TripSqlCommand object.
				///</summary>
				public TripSqlCommand()
				{
						m_strCmdText = "";
						m_strPreparedCmd = "";
						m_connection = null;
						m_txn = null;
						m_bDesignVisible = true;
				}

				////<summary>
				/// Initializes a new instance of the TripSqlCommand class with the text of the query.
				///</summary>
				public TripSqlCommand(string cmdText)
				{
						m_strCmdText = cmdText;
						m_strPreparedCmd = "";
						m_connection = null;
						m_txn = null;
						m_bDesignVisible = true;
				}

				////<summary>
				/// Initializes a new instance of the TripSqlCommand class with the text of the query and a TripSqlConnection.
				///</summary>
				public TripSqlCommand(string cmdText, TripSqlConnection connection)
				{
						m_strCmdText = cmdText;
						m_strPreparedCmd = "";
						m_connection = connection;
						m_txn = null;
						m_bDesignVisible = true;
				}

				////<summary>
				/// Initializes a new instance of the TripSqlCommand class with the text of the query, a TripSqlConnection, and the TripSqlTransaction.
				///</summary>
				public TripSqlCommand(string cmdText, TripSqlConnection connection, TripSqlTransaction txn)
				{
						// m_strPreparedCmd is not set here, so it keeps its field initializer of
						// "".
						m_strCmdText = cmdText;
						m_connection = connection;
						m_txn = txn;
						m_bDesignVisible = true;
				}

				#region IDbCommand Members
				////<summary>
				/// Attempts to cancel the execution of a TripSqlCommand. Not Supported.
				///</summary>
				public override void Cancel()
				{
						throw new NotSupportedException();
				}

				////<summary>
				/// Get or sets the TripSql statement or stored procedure to execute at the data source.
				///</summary>
				[RefreshProperties(RefreshProperties.All), DefaultValue(""), EditorAttribute("Microsoft.VSDesigner.Data.SQL.Design.SqlCommandTextEditor, Microsoft.VSDesigner, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
				public override string CommandText
				{
						get { return m_strCmdText; }
						set { m_strCmdText = value; }
				}

				////<summary>
				/// Get or sets the wait time before terminating the attempt to execute a command and generating an error.
				///</summary>
				[DefaultValue(60)]
				public override int CommandTimeout
				{
						// Setting the timeout has no effect. The value always follows the
						// connection's Connection Timeout, and is 60 while no connection is set.
						get { return (m_connection != null) ? m_connection.ConnectionTimeout : 60; }
						set {} // the number of seconds to wait for connection creation before returning an error
				}

				////<summary>
				/// Get or sets a value indicating how the CommandText property is to be interpreted.
				///</summary>
				[RefreshProperties(RefreshProperties.All), DefaultValue(CommandType.Text)]
				public override CommandType CommandType
				{
						get { return CommandType.Text; }
						set
						{
                                // Only CommandType.Text is accepted; any other value throws.
                                if (value != CommandType.Text)
                                    throw new NotSupportedException();
						}
				}

				////<summary>
				/// Creates a new TripSqlParameter.
				///</summary>
				protected override DbParameter CreateDbParameter()
				{
						return new TripSqlParameter();
				}

				////<summary>
				/// Get or sets the TripSqlConnection object to which the TripSqlCommand is linked.
				///</summary>
				[EditorAttribute("Microsoft.VSDesigner.Data.Design.DbConnectionEditor, Microsoft.VSDesigner, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"), DefaultValue(null)]
				public TripSqlConnection Connection
				{
						get { return m_connection;}
						set
						{
								if (value == null || value is TripSqlConnection)
								{   // allow null, otherwise must be proper class
										m_connection = value;
								}
								else if (null != value)
								{   // in other cases raise exception
                                        throw new TripAdoException("Invalid DbConnection implementation for TripSqlCommand: " + value.GetType().FullName);
								}
								else
								{   // or null out the connection
										m_connection = null;
								}
						}
				}

				////<summary>
				/// Get or sets the TripSqlConnection object to which the TripSqlCommand is linked.
				///</summary>
                protected override DbConnection DbConnection
				{
						get { return this.Connection; }
                        // The cast throws InvalidCastException for a DbConnection of another
                        // class, before the Connection setter is reached.
                        set { this.Connection = (TripSqlConnection) value; }
				}

				////<summary>
				/// Get the TripSqlParameter objects in a collection.
				///</summary>
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
				public TripSqlParameterCollection Parameters
				{
						get { return m_parameters; }
				}

				////<summary>
				/// Get the TripSqlParameter objects in a collection.
				///</summary>
                protected override DbParameterCollection DbParameterCollection
				{
						get { return m_parameters; }
				}

				/////<summary>
				/// Get or sets the TripSqlTransaction within which the TripSqlCommand object executes at the data source.
				///</summary>
                protected override DbTransaction DbTransaction
                {
                    get { return m_txn; }
                    // A transaction of another class is stored as null rather than rejected.
                    set { m_txn = (value is TripSqlTransaction) ? (TripSqlTransaction) value : null; }
                }

				////<summary>
				/// Get or sets a value indicating whether the command object should be visible inside Visual Designer's user interface.
				///</summary>
				[DesignOnly(true), Browsable(false), DefaultValue(true), EditorBrowsable(EditorBrowsableState.Never)]
				public override bool DesignTimeVisible
				{
						get { return m_bDesignVisible; }
						set { m_bDesignVisible = value; }
				}

				////<summary>
				/// Reads the result set of the query.
				///</summary>
				protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
				{
						if (m_connection == null || m_connection.State != ConnectionState.Open)
                            throw new InvalidOperationException("Connection must valid and open");

						// Markers are replaced with literal values on each execution, so changed
						// parameter values take effect on the next call without calling Prepare.
						if (m_parameters.Count > 0)
						{
								DoPrepare();
						}
						// With no parameters the text is sent unchanged, so a literal "?" or
						// "@name" in it reaches the server as written.
						string sql = (m_parameters.Count > 0) ? m_strPreparedCmd : m_strCmdText;
						// The block size comes from the connection string's Block Size, 100 by
						// default.
						TripSqlResult result = m_connection.Api.ExecSQL(sql, m_connection.GetBlockSize(), 1);
						if (result.Succeeded)
						{
								ResultParser parser = new ResultParser(m_connection, sql, result, behavior);
								// Only the CloseConnection bit of the behavior is passed to the
								// reader.
								return new TripSqlDataReader(parser.ResultSet, m_connection, (behavior & CommandBehavior.CloseConnection) != 0);
						}
				    throw new TripAdoException(result.ReturnMsg);
				}

				////<summary>
				/// Executes a Transact-SQL statement against the connection and returns the number of rows affected.
				///</summary>
				///<returns>
				/// An Int32 value indicating the number of rows affected by execution of the Transact-SQL statement. For UPDATE, INSERT, and DELETE statements, the return value is the number of rows affected by the command. For all other types of statements, the return value is -1.
				///</returns>
				public override int ExecuteNonQuery()
				{
						// TRIP reports no count of affected rows. The result is 0 unless the
						// answer is a result set whose first cell parses as an integer: a cell "3"
						// gives 3, a cell "x" gives 0.
						int n = 0; // not available in TRIP...

						if (m_connection == null || m_connection.State != ConnectionState.Open)
                            throw new InvalidOperationException("Connection must valid and open");

						if (m_parameters.Count > 0)
						{
								DoPrepare();
						}
						string sql = (m_parameters.Count > 0) ? m_strPreparedCmd : m_strCmdText;
						TripSqlResult result = m_connection.Api.ExecSQL(sql);
						if (result.Succeeded)
						{
								ResultParser parser = new ResultParser(m_connection, sql, result, CommandBehavior.Default);
								if (parser.ResultType == ResultParser.EResultType.RST_RESULTSET
									&& parser.ResultSet.RowCount > 0)
								{
										if (!int.TryParse(parser.ResultSet[0, 0].ToString(), out n))
										{
												n = 0;
										}
								}
						}
						else
						{
                            throw new TripAdoException(result.ReturnMsg);
						}
						return n;
				}

				////<summary>
				/// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
				///</summary>
				public override object ExecuteScalar()
				{
						object val = null;

				  	if (m_connection == null || m_connection.State != ConnectionState.Open)
				  	    throw new InvalidOperationException("Connection must valid and open");

						if (m_parameters.Count > 0)
						{
								DoPrepare();
						}
						string sql = (m_parameters.Count > 0) ? m_strPreparedCmd : m_strCmdText;
						TripSqlResult result = m_connection.Api.ExecSQL(sql);
						if (result.Succeeded)
						{
								ResultParser parser = new ResultParser(m_connection, sql, result, CommandBehavior.Default);
								if (parser.ResultSet.RowCount > 0)
								{
										val = parser.ResultSet[0, 0];
								}
								// A long value arrives as a FetchKey. It is fetched here with one
								// more request, so the caller gets a string or a byte array.
								if (val is FetchKey)
								{
										val = ((FetchKey)val).GetValue(m_connection);
								}
						}
						else
						{
								throw new TripAdoException(result.ReturnMsg);
						}
						return val;
				}

				/// <summary>
				/// Creates a prepared (compiled) version of the command on the data source.
				/// </summary>
				public override void Prepare()
				{
						// Parameter replacement is done just prior to query execution -
						// to prepare a version that includes all parameter values.
				}

				/// <summary>
				/// Cross check parameter and maybe non-null parameter value.
				/// </summary>
				private void ParamReplace(StringBuilder sb, string replaceThis, DbType dbType, int index, object replacement)
				{
						string replaceWith;

						// null and DBNull both become an unquoted NULL, whatever the DbType.
						if (replacement == null || replacement is DBNull)
						{
								replaceWith = "NULL";
						}
						else
						{
								switch (dbType)
								{
								case DbType.AnsiString:
								case DbType.AnsiStringFixedLength:
								case DbType.String:
								case DbType.StringFixedLength:
										// Single quotes are doubled inside the literal, so O'Hara
										// is written as 'O''Hara'.
										if (replacement is String)
												replaceWith = string.Format("'{0}'", ((string)replacement).Replace("'", "''"));
										else
												replaceWith = string.Format("'{0}'", replacement.ToString().Replace("'", "''"));
										break;
								default:
										if (dbType == DbType.Date)
										{
												// A DateTime is written in the session's TRIP date
												// form, the form in which the server reads dates.
												if (replacement is System.DateTime)
														replaceWith = string.Format("'{0}'", m_connection.GetDateForm().Format((System.DateTime)replacement));
												else if (replacement is String)
														replaceWith = string.Format("'{0}'", ((string)replacement).Replace("'", "''"));
												else
														replaceWith = string.Format("'{0}'", replacement.ToString().Replace("'", "''"));
										}
										else if (dbType == DbType.Time)
										{
												// The time is written in invariant 24-hour form:
												// 2:05:09 PM becomes '14:05:09'.
												if (replacement is System.DateTime)
														replaceWith = string.Format("'{0}'", ((System.DateTime)replacement).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
												else if (replacement is String)
														replaceWith = string.Format("'{0}'", ((string)replacement).Replace("'", "''"));
												else
														replaceWith = string.Format("'{0}'", replacement.ToString().Replace("'", "''"));
										}
										else if (dbType == DbType.Guid)
										{
												if (replacement is System.Guid)
												{
														replaceWith = string.Format("'{0}'", ((System.Guid)replacement).ToString());
												}
												else if (replacement is String)
												{
														replaceWith = string.Format("'{0}'", ((string)replacement).Replace("'", "''"));
												}
												else
												{
														replaceWith = string.Format("'{0}'", replacement.ToString().Replace("'", "''"));
												}
										}
										else
										{
												// Strings are quoted. Other values are written
												// unquoted in invariant culture, so 1.5 stays 1.5
												// and never 1,5.
												if (replacement is String)
														replaceWith = string.Format("'{0}'", ((string)replacement).Replace("'", "''"));
												else
														replaceWith = Convert.ToString(replacement, CultureInfo.InvariantCulture);
										}
										break;
								}
						}
						// The replacement is limited to the marker's own span at index, so other
						// occurrences of the same text stay untouched.
						sb.Replace(replaceThis, replaceWith, index, replaceThis.Length);
				}

				////<summary>
				/// Replaces the parameter markers in the command text with the input parameter values.
				///</summary>
				private void DoPrepare()
				{
						StringBuilder sb = new StringBuilder();
						sb.Append(m_strCmdText);
						int n;
						string nameToFind;
						string currentCmdText;

						// Parameters are taken in collection order, and each "?" fallback takes
						// the leftmost remaining "?" outside quotes. Positional parameters must
						// therefore be added in the order their markers appear. Output and
						// ReturnValue parameters take no marker.
						foreach (TripSqlParameter param in m_parameters)
						{
								if (param.Direction == ParameterDirection.Input ||
										param.Direction == ParameterDirection.InputOutput)
								{
										// A name given with or without the leading @ finds the
										// same marker.
										if (param.ParameterName.StartsWith("@"))
												nameToFind = param.ParameterName;
										else
												nameToFind = string.Format("@{0}", param.ParameterName);

										// The text is read again for every parameter because
										// earlier replacements shift positions. Quoted values put
										// in earlier hide any "?" or "@" they contain from
										// FindMarker.
										currentCmdText = sb.ToString();
										// find the parameter in the Command Text
										if ((n = FindMarker(currentCmdText, nameToFind)) >= 0)
										{
												ParamReplace(sb, nameToFind, param.DbType, n, param.Value);
										}
										// or find the "?" in the command text to replace
										else if ((n = FindMarker(currentCmdText, "?")) >= 0)
										{
												ParamReplace(sb, "?", param.DbType, n, param.Value);
										}
										else
										{
												// Every input parameter needs a marker. A marker
												// left without a parameter stays in the text as
												// written.
												throw new TripAdoException("Parameter markers not found for all parameters (param=" + nameToFind + ", cmd=" + currentCmdText + ")");
										}
								}
						}
						// The prepared text is stored only after every parameter is placed. When
						// DoPrepare throws, the previous prepared text is kept.
						m_strPreparedCmd = sb.ToString();
				}

				////<summary>
				/// Finds a parameter marker in the command text outside its quoted literals,
				/// where the values already put in stand; a named marker must end where its name does.
				///</summary>
				private static int FindMarker(string text, string marker)
				{
						bool quoted = false;
						for (int i = 0; i < text.Length; i++)
						{
								// A doubled quote inside a literal toggles twice, so 'a''b' counts
								// as quoted throughout.
								if (text[i] == '\'')
								{
										quoted = !quoted;
								}
								else if (!quoted && string.CompareOrdinal(text, i, marker, 0, marker.Length) == 0)
								{
										int end = i + marker.Length;
										// A named marker must not be followed by a letter, digit
										// or underscore, so @p1 is not found inside @p10. "?"
										// matches anywhere outside quotes.
										if (marker.Length == 1 || end == text.Length || !(char.IsLetterOrDigit(text[end]) || text[end] == '_'))
												return i;
								}
						}
						return -1;
				}

				/// <summary>
				/// Gets or sets how command results are applied to the DataRow.
				/// </summary>
				[DefaultValue(UpdateRowSource.None)]
				public override UpdateRowSource UpdatedRowSource
				{
						get { return m_updatedRowSource; }
						set { m_updatedRowSource = value; }
				}
				#endregion
		}
} // end of namespace ValroDex.Trip.Ado.Sql
