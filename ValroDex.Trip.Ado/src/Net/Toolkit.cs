using System;
using System.Text;
using ValroDex.Trip.Ado;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// A TRIPnet client session with a TRIP (PACC) server.
	/// </summary>
	/// <remarks>
	/// A request is a NetworkPacket that starts with 'T' and the command number,
	/// followed by the command's fields. Every answer starts with the status
	/// (odd: success) and its text, followed, on success, by the command's fields.
	/// </remarks>
	/// <internalexclude/>
	internal class Toolkit
	{
		// Command numbers of the requests
		public const int CMD_LOGIN       = 1;	// unicode flag, user, password, date form number, date separators
		public const int CMD_LOGOUT      = 2;
		public const int CMD_EXPORT      = 3;	// filter name, options, tdb options, block number, record control, cursor, arguments
		public const int CMD_SESSIONINFO = 4;	// info type -> text, number
		public const int CMD_SHELLSYMBOL = 5;	// symbol name -> value

		/// <summary>
		/// One TCP connection per session. Call needs Connect to have run first.
		/// </summary>
		private TcpConnection m_conn = new TcpConnection();
		private DateFormInfo m_dateForms = new DateFormInfo();
		private bool m_bUnicode = true;
		private int m_nStatus = 0;
		private string m_strStatus = "";

		/// <summary>True when the session's text travels as UTF-8, else as Windows-1252</summary>
		public bool UseUnicode
		{
			get { return m_bUnicode; }
		}

		/// <summary>Status of the last request (odd: success)</summary>
		public int StatusCode
		{
			get { return m_nStatus; }
		}

		/// <summary>Text of the last request's status</summary>
		public string StatusText
		{
			get { return m_strStatus; }
		}

		/// <summary>
		/// The encoding of the session's text
		/// </summary>
		public Encoding GetEncoding()
		{
			// Strings in requests and answers use this encoding, and so does long data such as
			// filter arguments. It must agree with the flag sent at login.
			return m_bUnicode ? Encoding.UTF8 : Encoding.GetEncoding(1252);
		}

		/// <summary>
		/// Connects to a TRIP server
		/// </summary>
		/// <param name="host">name of host</param>
		/// <param name="port">host port</param>
		/// <param name="timeout">time out of sends and receives, in milliseconds</param>
		public void Connect(string host, int port, int timeout)
		{
			m_conn.Connect(host, port, timeout);
		}

		/// <summary>
		/// Logs in, telling the server the session's date form: the TRIP date form
		/// of the current culture's short date pattern.
		/// </summary>
		public int Login(string user, string password)
		{
			int dateForm;
			string separators;
			string[] months;
			try
			{
				// A TripNetException from reading or applying the local format falls back to form
				// 1.
				m_dateForms.GetLocalDateFormat(out dateForm, out separators, out months);
				m_dateForms.reformat(dateForm, separators, months);
			}
			catch (TripNetException)
			{
				// No TRIP date form for the local pattern: the session keeps the first one
				dateForm = 1;
				separators = "--";
			}

			NetworkPacket pkg = new NetworkPacket(this, CMD_LOGIN);
			// The flag tells the server which encoding the session's text uses, 1 meaning UTF-8.
			pkg.Encode(m_bUnicode ? 1 : 0);
			pkg.Encode(user);
			pkg.Encode(password);
			pkg.Encode(dateForm);
			pkg.Encode(separators);
			Call(pkg);
			// A refused login comes back as an even status, not as an exception.
			return m_nStatus;
		}

		/// <summary>
		/// Logs out and closes the connection
		/// </summary>
		public void Logout()
		{
			// Close runs even when the logout request fails, for example on a dropped connection.
			try
			{
				Call(new NetworkPacket(this, CMD_LOGOUT));
			}
			finally
			{
				m_conn.Close();
			}
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		public void Close()
		{
			m_conn.Close();
		}

		/// <summary>
		/// Runs an export filter on the server; its answer is copied back into <c>r</c>
		/// (errorcode, errortext, filter_arguments and buffer).
		/// </summary>
		public int TdbExport(FilterData r)
		{
			NetworkPacket pkg = new NetworkPacket(this, CMD_EXPORT);
			pkg.Encode(r.filter_name);
			pkg.Encode(r.filter_options);
			pkg.Encode(r.tdb_options);
			pkg.Encode(r.blockno);
			pkg.Encode(r.record_control);
			pkg.Encode(r.cursor);
			// Filter arguments go as long data in the session encoding rather than as a string
			// field.
			pkg.EncodeLongData(GetEncoding().GetBytes(r.filter_arguments));

			NetworkPacket ans = Call(pkg);
			// Answer fields follow only on success. On failure r keeps what it held.
			if ((m_nStatus & 1) == 1)
			{
				r.errorcode = ans.DecodeInt();
				r.errortext = ans.DecodeString();
				byte[] args = ans.DecodeLongData();
				r.filter_arguments = TripAdoConvert.ToString(GetEncoding(), args, 0, args.Length);
				r.buffer = ans.DecodeLongData();
			}
			return m_nStatus;
		}

		/// <summary>
		/// Asks the server for information on the session
		/// </summary>
		public int TdbSessionInfo(ESessionInfoType type, out string text, out int number)
		{
			NetworkPacket pkg = new NetworkPacket(this, CMD_SESSIONINFO);
			pkg.Encode((int)type);

			NetworkPacket ans = Call(pkg);
			// These are set before the status check so that a failed call still yields "" and 0.
			text = "";
			number = 0;
			if ((m_nStatus & 1) == 1)
			{
				text = ans.DecodeString();
				number = ans.DecodeInt();
			}
			return m_nStatus;
		}

		/// <summary>
		/// Translates a shell symbol to its value; an undefined symbol is left as it is.
		/// </summary>
		public int TdbShellSymbol(ref string symbol)
		{
			NetworkPacket pkg = new NetworkPacket(this, CMD_SHELLSYMBOL);
			pkg.Encode(symbol);

			NetworkPacket ans = Call(pkg);
			// On failure, symbol keeps what the caller passed.
			if ((m_nStatus & 1) == 1)
				symbol = ans.DecodeString();
			return m_nStatus;
		}

		/// <summary>
		/// The TRIP date form of the session
		/// </summary>
		public TripDateForm GetDateForm()
		{
			return m_dateForms.GetFormatter(this);
		}

		/// <summary>
		/// Sends a request and reads the status of its answer
		/// </summary>
		private NetworkPacket Call(NetworkPacket pkg)
		{
			// One request, then its answer. Calls must not overlap, or an answer could be read for
			// the wrong request.
			m_conn.Write(pkg);
			NetworkPacket ans = m_conn.Read(GetEncoding());
			// Status and text are taken off first, so callers decode the command's fields from
			// where these end.
			ans.BeginDecode();
			m_nStatus = ans.DecodeInt();
			m_strStatus = ans.DecodeString();
			return ans;
		}
	}
}
