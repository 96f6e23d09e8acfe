// Stand-in for a TRIP server: it answers the TRIPnet requests of ValroDex.Trip.Ado's Toolkit
// for real, handing the SQL of the execsql export filter to SQLite.
//
//   TripServer.exe <port> <user> <password> [<database file>]
//
// It listens on 127.0.0.1 (port 0: a free one, printed at start), accepts only the user and
// password it is given, and gives each session its own SQLite connection to one database that
// all sessions share: the file given, else a shared in-memory database. DATE and TIME values are
// kept as the text the session wrote them in (its date form); shell symbols are the server's
// environment variables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace ValroDex.Trip.TripServer
{
    ///<summary>
    /// Accepts TRIPnet sessions.
    ///</summary>
    class Program
    {
        private static SqliteConnection m_keeper;   // keeps a shared in-memory database alive while the server runs

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TripServer.exe <port> <user> <password> [<database file>]");
                return 2;
            }
            string database = (args.Length > 3) ? "Data Source=" + args[3] : "Data Source=tripserver;Mode=Memory;Cache=Shared";
            m_keeper = new SqliteConnection(database);
            m_keeper.Open();

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("TripServer listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), args[1], args[2], database);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    ///<summary>
    /// One client's session: its requests, its SQLite connection and its long values.
    ///</summary>
    class Session
    {
        // The Toolkit's command numbers
        const int CMD_LOGIN = 1;
        const int CMD_LOGOUT = 2;
        const int CMD_EXPORT = 3;
        const int CMD_SESSIONINFO = 4;
        const int CMD_SHELLSYMBOL = 5;
        const int SESSIONINFO_DATEFORM = 1;

        private TcpClient m_client;
        private Stream m_stream;
        private string m_strUser;
        private string m_strPassword;
        private string m_strDatabase;
        private SqliteConnection m_db;
        private Encoding m_enc = Encoding.UTF8;
        private int m_nDateForm = 1;
        private string m_strDateSeparators = "--";
        private Dictionary<string, object> m_longValues = new Dictionary<string, object>();

        // The request being read
        private byte[] m_request;
        private int m_nPos;
        // The answer being written
        private MemoryStream m_answer;

        public Session(TcpClient client, string user, string password, string database)
        {
            m_client = client;
            m_stream = client.GetStream();
            m_strUser = user;
            m_strPassword = password;
            m_strDatabase = database;
        }

        public void Run()
        {
            try
            {
                while (ReadRequest())
                {
                    if (m_request[m_nPos++] != 'T')
                        break;
                    int cmd = ReadShort();
                    m_answer = new MemoryStream();
                    if (cmd == CMD_LOGIN)
                        Login();
                    else if (m_db == null)
                        Status(0, "Not logged in");
                    else if (cmd == CMD_LOGOUT)
                        Status(1, "");
                    else if (cmd == CMD_EXPORT)
                        Export();
                    else if (cmd == CMD_SESSIONINFO)
                        SessionInfo();
                    else if (cmd == CMD_SHELLSYMBOL)
                        ShellSymbol();
                    else
                        Status(0, "Unknown command " + cmd);
                    byte[] answer = m_answer.ToArray();
                    m_stream.Write(BitConverter.GetBytes(answer.Length + 4), 0, 4);
                    m_stream.Write(answer, 0, answer.Length);
                    if (cmd == CMD_LOGOUT)
                        break;
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (m_db != null)
                    m_db.Dispose();
                m_client.Close();
            }
        }

        private void Login()
        {
            m_enc = (ReadInt() != 0) ? Encoding.UTF8 : Encoding.GetEncoding(1252);
            string user = ReadString();
            string password = ReadString();
            m_nDateForm = ReadInt();
            m_strDateSeparators = ReadString();
            if (user != m_strUser || password != m_strPassword)
            {
                Status(0, "Login refused: invalid user name or password");
                return;
            }
            m_db = new SqliteConnection(m_strDatabase);
            m_db.Open();
            Status(1, "");
        }

        private void SessionInfo()
        {
            if (ReadInt() != SESSIONINFO_DATEFORM)
            {
                Status(0, "Unknown session information");
                return;
            }
            Status(1, "");
            WriteString(m_strDateSeparators);
            WriteInt(m_nDateForm);
        }

        private void ShellSymbol()
        {
            string value = Environment.GetEnvironmentVariable(ReadString());
            if (value == null)
            {
                Status(0, "Symbol not defined");
                return;
            }
            Status(1, "");
            WriteString(value);
        }

        private void Export()
        {
            string filter = ReadString();
            int options = ReadInt();
            ReadInt();                  // tdb options
            int blockNo = ReadInt();
            ReadInt();                  // record control
            ReadInt();                  // cursor
            byte[] argBytes = ReadLong();
            string args = m_enc.GetString(argBytes);

            int errorCode = 1;
            string errorText = "";
            string answerArgs = "";
            byte[] buffer = new byte[0];
            if (filter == "execsql")
            {
                try
                {
                    bool more;
                    buffer = ExecSql(args, blockNo, options, out more);
                    if (more)
                        errorCode |= 2;
                }
                catch (Exception x)    // SQLite's errors, and statements it will not run (a ? with no value)
                {
                    errorCode = 0;
                    errorText = x.Message;
                }
            }
            else if (filter == "sqlgetobject")
            {
                string key = args.StartsWith("FETCHKEY=") ? args.Substring(9).Split('\n')[0] : "";
                object value;
                if (!m_longValues.TryGetValue(key, out value))
                {
                    errorCode = 0;
                    errorText = "Unknown fetch key " + key;
                }
                else if (value is string)
                {
                    buffer = m_enc.GetBytes((string)value);
                    answerArgs = "TEXT\n" + m_enc.WebName.ToUpperInvariant();
                }
                else
                {
                    buffer = (byte[])value;
                    answerArgs = "STRING";
                }
            }
            else if (filter == "sqlgetencoding")
            {
                buffer = m_enc.GetBytes(m_enc.WebName.ToUpperInvariant());
            }
            else
            {
                errorCode = 0;
                errorText = "Unknown export filter " + filter;
            }
            Status(1, "");
            WriteInt(errorCode);
            WriteString(errorText);
            WriteLong(m_enc.GetBytes(answerArgs));
            WriteLong(buffer);
        }

        ///<summary>
        /// Runs a statement and answers the XML of the asked block of its result: blocks of
        /// <c>blockSize</c> rows (all rows when 0), numbered from 1 (0 is the first block too).
        ///</summary>
        private byte[] ExecSql(string sql, int blockNo, int blockSize, out bool more)
        {
            string[] words = sql.Trim().Split(new char[] { ' ', '\t', '\r', '\n', '(' }, 2);
            string statementType = words[0].ToUpperInvariant();
            List<object[]> rows = new List<object[]>();
            string[] names = new string[0];
            string[] types = new string[0];
            DataTable schema = null;
            int changed;

            using (SqliteCommand cmd = m_db.CreateCommand())
            {
                cmd.CommandText = sql;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        statementType = "SELECT";
                        schema = reader.GetSchemaTable();
                        names = new string[reader.FieldCount];
                        types = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            names[i] = reader.GetName(i);
                            types[i] = TripType(reader.GetDataTypeName(i));
                        }
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    changed = reader.RecordsAffected;
                }
            }
            if (schema == null && (statementType == "INSERT" || statementType == "UPDATE" || statementType == "DELETE"))
            {
                names = new string[] { "ROWCOUNT" };
                types = new string[] { "INTEGER" };
                rows.Add(new object[] { (long)changed });
            }

            int first = (blockSize > 0 && blockNo > 1) ? (blockNo - 1) * blockSize : 0;
            int last = (blockSize > 0) ? Math.Min(first + blockSize, rows.Count) : rows.Count;
            more = last < rows.Count;

            MemoryStream xml = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter w = XmlWriter.Create(xml, settings))
            {
                w.WriteStartElement("ResultSet");
                w.WriteStartElement("ResultSetMetaData");
                w.WriteAttributeString("statementType", statementType);
                w.WriteAttributeString("columnCount", names.Length.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("rowCount", rows.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < names.Length; i++)
                {
                    w.WriteStartElement("ColumnMetaData");
                    w.WriteAttributeString("ID", (i + 1).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("columnName", names[i]);
                    w.WriteAttributeString("columnType", types[i]);
                    if (schema != null)
                    {
                        DataRow info = schema.Rows[i];
                        w.WriteAttributeString("tableName", Convert.ToString(info["BaseTableName"]));
                        w.WriteAttributeString("isPrimaryKey", true.Equals(info["IsKey"]) ? "true" : "false");
                        w.WriteAttributeString("isNullable", false.Equals(info["AllowDBNull"]) ? "false" : "true");
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("ResultSetData");
                for (int r = first; r < last; r++)
                {
                    w.WriteStartElement("Row");
                    w.WriteAttributeString("rowNumber", (r + 1).ToString(CultureInfo.InvariantCulture));
                    for (int i = 0; i < names.Length; i++)
                    {
                        w.WriteStartElement("Column");
                        w.WriteAttributeString("ID", (i + 1).ToString(CultureInfo.InvariantCulture));
                        WriteCell(w, types[i], rows[r][i]);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return xml.ToArray();
        }

        ///<summary>
        /// Writes a cell: NULL as null="true", a long value as a fetch key, else its text.
        ///</summary>
        private void WriteCell(XmlWriter w, string type, object value)
        {
            if (value is DBNull)
            {
                w.WriteAttributeString("null", "true");
            }
            else if (type == "LONG VARCHAR" || type == "LONG VARBINARY")
            {
                string key = "L" + m_longValues.Count.ToString(CultureInfo.InvariantCulture);
                if (type == "LONG VARBINARY" && value is string)
                    value = m_enc.GetBytes((string)value);
                else if (type == "LONG VARCHAR" && !(value is string))
                    value = Text(value);
                m_longValues[key] = value;
                w.WriteAttributeString("fetchKey", key);
                w.WriteAttributeString("datasize", ((value is string) ? ((string)value).Length : ((byte[])value).Length).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                string text = Text(value);
                if (text.Length > 0)
                    w.WriteString(text);
            }
        }

        private static string Text(object value)
        {
            if (value is byte[])
                return Convert.ToBase64String((byte[])value);
            if (value is double)
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        ///<summary>
        /// The TRIPsql type of a column's declared type.
        ///</summary>
        private static string TripType(string declared)
        {
            string d = declared.ToUpperInvariant();
            if (d.StartsWith("LONG VARBINARY") || d.StartsWith("LONG VARCHAR"))
                return d.Substring(0, d.StartsWith("LONG VARBINARY") ? 14 : 12);
            if (d.StartsWith("INT"))
                return "INTEGER";
            if (d.StartsWith("NUMERIC") || d.StartsWith("REAL") || d.StartsWith("FLOAT") || d.StartsWith("DOUBLE") || d.StartsWith("DECIMAL"))
                return "NUMERIC";
            if (d == "DATE" || d == "TIME")
                return d;
            return "VARCHAR";
        }

        #region Packets

        private bool ReadRequest()
        {
            byte[] length = ReadExactly(4);
            if (length == null)
                return false;
            m_request = ReadExactly(BitConverter.ToInt32(length, 0) - 4);
            m_nPos = 0;
            return m_request != null;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] bytes = new byte[count];
            for (int n = 0, got; n < count; n += got)
            {
                if ((got = m_stream.Read(bytes, n, count - n)) <= 0)
                    return null;
            }
            return bytes;
        }

        private int ReadShort()
        {
            m_nPos += 2;
            return BitConverter.ToInt16(m_request, m_nPos - 2);
        }

        private int ReadInt()
        {
            m_nPos += 4;
            return BitConverter.ToInt32(m_request, m_nPos - 4);
        }

        private string ReadString()
        {
            int length = ReadShort();
            m_nPos += length;
            return m_enc.GetString(m_request, m_nPos - length, length);
        }

        private byte[] ReadLong()
        {
            int length = ReadInt();
            byte[] data = new byte[length];
            Array.Copy(m_request, m_nPos, data, 0, length);
            m_nPos += length;
            return data;
        }

        private void Status(int status, string text)
        {
            WriteInt(status);
            WriteString(text);
        }

        private void WriteInt(int n)
        {
            m_answer.Write(BitConverter.GetBytes(n), 0, 4);
        }

        private void WriteString(string s)
        {
            byte[] bytes = m_enc.GetBytes(s);
            m_answer.Write(BitConverter.GetBytes((short)bytes.Length), 0, 2);
            m_answer.Write(bytes, 0, bytes.Length);
        }

        private void WriteLong(byte[] data)
        {
            WriteInt(data.Length);
            m_answer.Write(data, 0, data.Length);
        }

        #endregion
    }
}
