using System;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// Filter data structure.
	/// </summary>
	/// <internalexclude/>
	internal class FilterData
	{
		/// <summary>
		/// Each option is a distinct single bit, so options can be combined with bitwise OR and
		/// tested with AND.
		/// </summary>
		public const int IEOPT_FILENAME	=    1;
		public const int IEOPT_FILEPTR	=    2;
		public const int IEOPT_MEMORY	    =    4;	// iedata field rc points to an IE_DATA structure. See IE_DATA structure.
		public const int EXPORT_BLOCK	    =    16;	// Export data in TRIP data blocks (default is ASCII lines).
		public const int EXPORT_ALLOC	    =    32;	// Call external filter to request buffer allocation (call ExpAlloc() function in bdump source).
		public const int EXPORT_MKFILE	=    64;	// Open new file (TRUNCATE existing data).
		public const int EXPORT_FILEAPP	=    256;	// Append (works with EXPORT_MKFILE to open new file).
		public const int EXPORT_FILETRUNC	=    512; // Delete existing text in file


		public int record_control ;
		public int cursor ;
		public int filter_address ;
		public string filter_name ;
		public string filter_lib_env = "" ;
		
		private byte[] m_buffer ;
		private string m_strArgs = "" ;
		private int m_nBufferLen ;
		private int m_nArgLen;
		public int filter_options ;
		public int tdb_options ;
		public int blockno ;
		public int errorcode ;
		public string errortext ;

		/// <summary>
		/// Constructor
		/// </summary>
		public FilterData()
		{
			record_control = 0;
			cursor = 0;
			filter_address = 0;
			filter_name = "";
			filter_lib_env = "";
			m_buffer = null;
			m_nBufferLen = 0;
			m_strArgs = "";
			m_nArgLen = 0;
			filter_options = 0;
			tdb_options = 0;
			blockno = 0;
			// Every field starts zeroed or empty except errorcode, which starts at 1.
			errorcode = 1;
			errortext = "";
		}

		/// <summary>
		/// Filter buffer property if length is associated (export only);
		/// </summary>
		public byte[] buffer
		{
			get
			{ 
				return m_buffer ; 
			}
			set
			{ 
				// Assigning a buffer overwrites any earlier buffer_length with the array's length,
				// or 0 for null. Set buffer_length afterwards to use only part of the array.
				m_buffer = value ;
				if (m_buffer != null)
					m_nBufferLen = m_buffer.Length ;
				else
					m_nBufferLen = 0 ;
			}
		}

		/// <summary>Buffer length</summary>
		public int buffer_length
		{
			get{ return m_nBufferLen; }
			set { m_nBufferLen = value ; } 
		}

		/// <summary>
		/// string containing optional filter arguments
		/// </summary>
		public string filter_arguments
		{
			get
			{ 
				return m_strArgs ; 
			}
			set
			{ 
				m_strArgs = value ;
				// A null argument string gives a length of 0. Set arg_length after this to
				// override it.
				m_nArgLen = (m_strArgs == null) ? 0 : m_strArgs.Length ; 
			}
		}

		/// <summary>length of optional filter arguments</summary>
		public int arg_length
		{
			get { return m_nArgLen; }
			set { m_nArgLen = value ; }
		}
	}
}
