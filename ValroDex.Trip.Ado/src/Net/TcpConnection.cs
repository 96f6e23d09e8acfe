using System;
using System.Net.Sockets;
using System.IO;
using System.Text;

/// <summary>
/// Collection of classes for encode/decode and communication with the PACC server.
/// </summary>
namespace ValroDex.Trip.Net
{
	/// <summary>
	/// Socket level connection (client side) to a PACC server
	/// </summary>
	/// <internalexclude/>
	internal class TcpConnection
	{
		/// <summary>
		/// Null until Connect and again after Close. Write and Read need it set.
		/// </summary>
		private TcpClient m_sock;

		/// <summary>
		/// This only tells whether Connect ran without a later Close. A peer that has dropped the
		/// link still reads as connected.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if(m_sock == null)
					return false;
				else
					return true;
			}
		}

		/// <summary>
		/// Attempts a connection to a remote host at a specified port
		/// </summary>
		/// <param name="host">name of host</param>
		/// <param name="port">host port</param>
		protected internal void Connect(String host, int port)
		{
			// The default send and receive timeout is 60000 ms, one minute.
			Connect(host, port, 60000) ;
		}

		protected internal void Connect(String host, int port, int timeout)
		{
			// The constructor connects at once and throws on failure, which leaves any earlier
			// socket in place.
			m_sock = new TcpClient(host, port);
			// Timeouts are in milliseconds. A read or write blocked past this throws an
			// IOException.
			m_sock.ReceiveTimeout = timeout;
			m_sock.SendTimeout = timeout;
		}
    
		/// <summary>
		/// Closes the connection
		/// </summary>
		protected internal void Close()
		{
			// Errors while closing are ignored so that the socket is always cleared.
			try
			{
				if (m_sock != null)
					m_sock.Close();
			}
			catch(Exception ) {}
			m_sock = null;
		}

		/// <summary>
		/// Writes a network packet to the PACC network
		/// </summary>
		internal virtual void Write(NetworkPacket pkg)
		{
			BinaryWriter os = new BinaryWriter(m_sock.GetStream());

			// The size prefix counts itself. Read takes a body of packSize - 4 bytes after the
			// first 4, so Length + 4 bytes are sent.
			os.Write(pkg.ToByteArray(), 0, pkg.Length + 4);
			os.Flush() ;
		}

		/// <summary>
		/// Read a packet from the network and return it as a packet instance
		/// </summary>
		internal virtual NetworkPacket Read(Encoding enc)
		{
			NetworkPacket pkg = new NetworkPacket(enc);
			byte[] b = new byte[10];
			byte[] bt;
			int n, packSize, totalRead, left;

			int cnt;
			BinaryReader brd = new BinaryReader(m_sock.GetStream()) ;
			// Collects the 4-byte size prefix, which may arrive over several reads. ReadInput
			// gives -1 at end of stream, which ends the loop early.
			for (n = 0; n < 4 && (cnt = ReadInput(brd.BaseStream, ref b, n, 4 - n)) > 0; n += cnt)
				;

			// b starts zeroed, so a short prefix still decodes. It is rejected just below.
			packSize = NetworkPacket.DecodeIntFromByte(b, 0);

			if (packSize == 0 || n < 4)
				throw new IOException("Zero packet received - connection reset by peer?");

			// The value includes the 4 prefix bytes: 14 means 10 body bytes follow.
			packSize -= 4;
			bt = new byte[packSize];
			pkg.BufferSize = packSize;
			totalRead = 0;
			left = packSize;
			// bt is refilled from index 0 each time, and only its first cnt bytes are appended.
			// This lets the body arrive in any number of pieces.
			cnt = ReadInput(brd.BaseStream, ref bt, 0, packSize) ;
			while ((cnt > 0) && (left > 0))
			{
				totalRead += cnt;
				left -= cnt;
				pkg.Append(bt, cnt);
				if (left > 0)
					cnt = ReadInput(brd.BaseStream, ref bt, 0, left) ;     
			}
			// Bytes still left here mean ReadInput reached the end of the stream.
			if (left > 0)
				throw new IOException("Connection closed by peer before the whole packet was received");
			return pkg;
		}

		/// <summary>
		/// Read from undelrying Socket stream, and return an array of bytes the same length as the input's. This methods checks 
		/// if length is zero then it returns 0 char.
		/// </summary>
		/// <param name="sourceStream">source stream to read from</param>
		/// <param name="target">bytes from steam returned in this array</param>
		/// <param name="start">starting point to read from</param>
		/// <param name="count">length in bytes that is going to be read.</param>
		/// <returns>-1 if reading is from EOF otherwise the length of the array returned</returns>
		protected internal static int ReadInput(Stream sourceStream, ref byte[] target, int start, int count)
		{
			// Returns 0 bytes if not enough space in target
			if (target.Length == 0) return 0;
			
			// Bytes land at the same offsets as in target, so target must hold start + count
			// bytes.
			byte[] receiver = new byte[target.Length];
			
			int bytesRead = sourceStream.Read(receiver, start, count);
			
			// Returns -1 if EOF
			if(bytesRead == 0) return -1;
			
			for (int i = start; i < start+bytesRead; i++)
				target[i]=receiver[i];
			
			return bytesRead;
		}
	}
}
