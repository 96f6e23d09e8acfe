using System;
using System.Text;
using ValroDex.Trip.Ado;

/// <summary>
/// Collection of classes for encode/decode and communication with the PACC server.
/// </summary>
namespace ValroDex.Trip.Net
{
	/// <summary>
	/// Represents a unit of network data transmission
	/// </summary>
	/// <internalexclude/>
	internal class NetworkPacket
	{
		private byte[] m_bytes ;
		/// <summary>
		/// This is the next write position while encoding and the next read position while
		/// decoding; the bytes before it are the content.
		/// </summary>
		private int m_pos ; // last byte position
		private int m_cmdNum;

		// used only for logging
		private bool m_bLogging ;
		private Encoding m_enc;

		private  bool m_bUnicode;

		public NetworkPacket(Toolkit api, int cmd)
		{
			m_pos = 0;
			m_cmdNum = cmd;
			// The buffer starts at 8192 bytes, and the encoders grow it as needed.
			m_bytes = new byte[8192] ;
			m_bLogging = false ;
			m_bUnicode = api.UseUnicode;

			m_enc = api.GetEncoding();

			// type
			m_bytes[m_pos++] = (byte)'T' ;

			// command
			m_bytes[m_pos++] = (byte)cmd ;
			// After the 'T' byte, the command takes two bytes, low byte first: 300 gives 0x2C then
			// 0x01. Bits above 16 are dropped.
			m_bytes[m_pos++] = (byte)(cmd >> 8) ;
		}

		/// <summary>
		/// For received data: no header is written and the command number is 0.
		/// </summary>
		public NetworkPacket(Encoding enc)
		{
			m_bLogging = false;
			m_pos = 0;
			m_bytes = new byte[8192] ;
			m_cmdNum = 0;
			m_enc = enc;
		}
		
		~NetworkPacket()
		{
			m_bytes = null;
			m_pos = 0 ;
		}

		internal System.Text.Encoding TextEncoding
		{
			set 
			{
				m_enc = value;
			}

			get
			{
				return m_enc ;
			}
		}

		public int CommandNumber
		{
			get
			{
				return m_cmdNum ;
			}
		}

		/// <summary>
		/// Converts the contents to a byte array - this method does not change the contents
		/// of this object
		/// </summary>
		public byte[] ToByteArray()
		{
			int i ;
			// The size counts its own 4 bytes, low byte first. 10 content bytes give 14, written
			// as 0E 00 00 00.
			int packSize = m_pos + 4 ;
			byte[] b = new byte[packSize] ;

			b[0] = (byte)packSize ;
			b[1] = (byte)(packSize >> 8) ;
			b[2] = (byte)(packSize >> 16) ;
			b[3] = (byte)(packSize >> 24) ;

			for (i = 0; i < m_pos ; i++)
			{
				b[i + 4] = m_bytes[i];
			}

			return b;
		}

		/// <summary>
		/// buffer position - used for decoding packets - caller incharge of proper position
		/// </summary>
		public int Pos
		{
			get
			{
				return m_pos;
			}
			set
			{
				m_pos = value;
			}
		}

		/// <summary>
		/// The buffer only grows: a size no larger than the current one is ignored, and the content
		/// up to Pos is kept.
		/// </summary>
		public int BufferSize
		{
			set 
			{
				if (m_bytes.Length >= value)
					return;
				if (m_pos > 0)
				{
					byte[] bt2 = new byte[value];
					Array.Copy(m_bytes, 0, bt2, 0, m_pos);
					m_bytes = bt2;
				}
				else
					m_bytes = new byte[value];
			}
		}

		private void AscertainLength(int len)
		{
			if (len > m_bytes.Length)
			{
				int tmpLen;
				byte[] bt;
				int lastLen = m_bytes.Length;
				// The buffer grows in 8192-byte steps until len fits, so an 8192-byte buffer that
				// needs 9000 becomes 16384.
				for (tmpLen = lastLen; tmpLen < len; tmpLen += 8192)
					;

				bt = new byte[tmpLen] ;

				for (int i = 0; i < lastLen; i++)
					bt[i] = m_bytes[i];

				m_bytes = bt;
			}
		}


		/// <summary>
		/// Rewinds for reading. The caller must already have placed the received bytes in the
		/// buffer.
		/// </summary>
		public void BeginDecode()
		{
			m_pos = 0;
		}

		/// <summary>
		/// handle NULL termination
		/// </summary>
		public void EncodeEnd()
		{
			// Appends a single zero byte at Pos.
			AscertainLength(m_pos + 1);
			m_bytes[m_pos++] = 0 ;
		}

		/// <summary>
		/// length of the packet
		/// </summary>
		public int Length
		{
			get { return m_pos; }
		}

		/// <summary>
		/// adds a byte array to the end of the packet
		/// </summary>
		/// <param name="len">length of b that is to used</param>
		public void Append(byte[] b, int len)
		{
			// Unlike the encoders, Append grows the buffer to exactly the needed size.
			if (m_pos + len > m_bytes.Length)
			{
				byte[] bt2 = new byte[m_pos + len];
				Array.Copy(m_bytes, 0, bt2, 0, m_pos);
				Array.Copy(b, 0, bt2, m_pos, len);
				m_bytes = bt2;
			}
			else
				Array.Copy(b, 0, m_bytes, m_pos, len);

			m_pos += len ;
		}

		/// <summary>
		/// encode signed short
		/// </summary>
		public void Encode(short n)
		{
			byte b1 = (byte)n ;
			byte b2 = (byte)(n >> 8) ;
			
			AscertainLength(m_pos + 2);

			m_bytes[m_pos++] = b1 ;
			m_bytes[m_pos++] = b2 ;
		}

		/// <summary>
		/// decode signed short
		/// </summary>
		public short DecodeShort()
		{
			// Low byte first. Values of 0x8000 and above come back negative, so FF FF gives -1.
			short i = (short)((m_bytes[m_pos++]) + ((m_bytes[m_pos++]) << 8)) ;
			return i;
		}

		/// <summary>
		/// encode signed int
		/// </summary>
		public void Encode(int n)
		{
			byte b1 = (byte)n ;
			byte b2 = (byte)(n >> 8) ;
			byte b3 = (byte)(n >> 16) ;
			byte b4 = (byte)(n >> 24) ;
			
			AscertainLength(m_pos + 4);

			m_bytes[m_pos++] = b1 ;
			m_bytes[m_pos++] = b2 ;
			m_bytes[m_pos++] = b3 ;
			m_bytes[m_pos++] = b4 ;
		}


		// decode signed int
		public int DecodeInt()
		{
			int n = DecodeIntFromByte(m_bytes, m_pos);
			m_pos += 4;

			return (n);
		}

		internal static int DecodeIntFromByte(byte[] b, int offset)
		{
			byte b1 = b[offset];
			byte b2 = b[1 + offset];
			byte b3 = b[2 + offset];
			byte b4 = b[3 + offset];

			// Low byte first. b4 << 24 sets the sign bit, so FF FF FF FF gives -1.
			return ((((((0 + b1) + (b2 << 8)) + (b3 << 16)) + (b4 << 24))));
		}

		/// <summary>
		/// encode a char - note chars are not serialized
		/// </summary>
		public void Encode(char c)
		{
			AscertainLength(m_pos + 1);
			// Only the low byte of the char is kept, so characters above 255 lose their high bits.
			m_bytes[m_pos++] = (byte)c;
		}

		/// <summary>
		/// decode a char - note chars are not serialized
		/// </summary>
		public char DecodeChar()
		{
			return (char)m_bytes[m_pos++];
		}

		public void EncodeFixedString(String s, int fixlen)
		{
			int i ;
			StringBuilder sb = new StringBuilder(s);
			AscertainLength(m_pos + fixlen + 2);

			// Pads with spaces to fixlen characters; a longer string is not cut. The prefix counts
			// encoded bytes, which can exceed fixlen for multi-byte characters.
			for (i = s.Length; i < fixlen; i++)
				sb.Append(" ");
			string str = sb.ToString();

			byte[] b = null;
			try{
				b = this.ToUTF8(str);
			} catch(Exception ) {
				b = this.ToUTF8(str);
			}
			AscertainLength(m_pos + b.Length + 2);

			EnableLogging(false);
			Encode((short)b.Length);
			EnableLogging(true);

			for (i = 0; i < b.Length; i++)
				m_bytes[m_pos++] = b[i];
		}

		/// <summary>
		/// encode a string
		/// </summary>
		public void Encode(string s)
		{
			int i ;

			// Null is sent as an empty string. The two-byte prefix is the encoded byte count, and
			// over 32767 bytes the cast wraps negative.
			byte[] b = ToUTF8(s == null ? "" : s) ;
			int l = b.Length;
			AscertainLength(m_pos + l + 2);
			EnableLogging(false) ;
			Encode((short)l);
			EnableLogging(true) ;

			for (i = 0; i < l; i++)
				m_bytes[m_pos++] = b[i];

		}

		/// <summary>
		/// Writes the same length-prefixed form as Encode(string); no terminating zero is added
		/// here.
		/// </summary>
		public void EncodeCString(string s)
		{
			int i ;
			byte[] b = null ;

			try
			{
				b = ToUTF8(s == null ? "" : s) ;
			}
			catch(Exception)
			{
				b = ToUTF8(s == null ? "" : s) ;
			}

			int l = b.Length;
			AscertainLength(m_pos + l + 2);
			EnableLogging(false) ;
			Encode((short)l);
			EnableLogging(true) ;

			for (i = 0; i < l; i++)
				m_bytes[m_pos++] = b[i];
		}

		/// <summary>
		/// decode a string
		/// </summary>
		public string DecodeString()
		{
			EnableLogging(false) ;
			int j = DecodeShort();
			EnableLogging(true) ;

			string str ;

			// A zero or negative length gives an empty string, and Pos moves only past the prefix.
			if (j > 0)
			{
				try
				{
					str = FromUTF8(m_bytes, m_pos, j);
				}
				catch(Exception ){
					str = FromUTF8(m_bytes, m_pos, j);
				}
				// Pos advances by the full length even when decoding stopped at a NUL inside it.
				m_pos += (j);
			}
			else
				str = "";

			return str;
		}

		/// <summary>
		/// Encode a byte array, length constrained to short
		/// </summary>
		public void EncodeShortData(byte[] data)
		{
			int i ;
			int l = data.Length;
			AscertainLength(m_pos + l + 2);
			EnableLogging(false) ;
			Encode((short)l);
			EnableLogging(true) ;

			for (i = 0; i < l; i++)
				m_bytes[m_pos++] = data[i];
		}
    
		/// <summary>
		/// Encode a byte array, length constrained to short
		/// </summary>
		public void EncodeShortData(byte[] data, int offset, short length)
		{
			int i ;
			AscertainLength(m_pos + length + 2);
			EnableLogging(false);
			Encode(length);
			EnableLogging(true);

			for (i = 0; i < length; i++)
				m_bytes[m_pos++] = data[offset + i];
		}
    
		/// <summary>
		/// Decode a byte array, length constrained to short
		/// </summary>
		public byte[] DecodeShortData()
		{
			EnableLogging(false);
    
			int i;
			int j = DecodeShort();
			EnableLogging(true);
			// A negative length read from the data makes this allocation throw OverflowException.
			byte[] data = new byte[j];
			for(i = 0; i < j; i++)
				data[i] = m_bytes[i + m_pos];
    
			m_pos += j;
			return data;
		}
    
		/// <summary>
		/// Encode a byte array, length unconstrained
		/// </summary>
		public void EncodeLongData(byte[] data)
		{
			int i;
			int l = data.Length;
			// A four-byte length prefix, for data too long for the short form.
			AscertainLength(m_pos + l + 4);
			EnableLogging(false
				);
			Encode(l);
			EnableLogging(true);
			for(i = 0; i < l; i++)
				m_bytes[m_pos++] = data[i];
		}
    
		/// <summary>
		/// Encode a byte array using given offset and length, length is unconstrained
		/// </summary>
		public void EncodeLongData(byte[] data, int offset, int length)
		{
			int i;
			AscertainLength(m_pos + length + 4);
			EnableLogging(false
				);
			Encode(length);
			EnableLogging(true);
			for(i = 0; i < length; i++)
				m_bytes[m_pos++] = data[offset + i];
		}
    
		/// <summary>
		/// Decodes a byte array using unconstrained length
		/// </summary>
		public byte[] DecodeLongData()
		{
			EnableLogging(false);
			int i;
			int j = DecodeInt();
			EnableLogging(true);
			byte[] data = new byte[j];
			for(i = 0; i < j; i++)
				data[i] = m_bytes[i + m_pos];
    
			m_pos += j;
			return data;
		}
    
		/// <summary>
		/// Enable logging
		/// </summary>
		private void EnableLogging(bool bState)
		{
			m_bLogging = bState;
		}

		public byte[] ToUTF8(string str)
		{
			// Text goes through m_enc, the encoding set at construction or through TextEncoding.
			return m_enc.GetBytes(str);
		}

		public string FromUTF8(byte[] ba, int offset, int len)
		{
			// Decoding stops at the first NUL inside the range.
			return TripAdoConvert.ToString(m_enc, ba, offset, len) ;
		}
	}
}
