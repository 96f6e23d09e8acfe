using System;
using System.Text;
using System.Globalization;

/// <summary>
/// Utility class for manipulation of Globalization.DateTimeFormatInfo to support 
/// TRIP date forms.for .NET COR1
/// </summary>
namespace ValroDex.Trip.Net
{
	/// <summary>
	/// Utilities for manipulating DateTimeFormatInfo class and merge with TRIP date forms.
	/// </summary>
	/// <internalexclude/>
	internal class DateFormInfo
	{
		/// <summary>
		/// Element i holds date form number i+1; the lookups below depend on this order.
		/// </summary>
		private TripDateForm[] m_tripdfs ;// list of TRIP date forms.
		private string[] m_months;
		/// <summary>
		/// 0 means the session's form number has not been read yet; GetFormatter reads it only
		/// once.
		/// </summary>
		private int m_nDateForm = 0 ;
		/// <summary>
		/// The delimiter pair now written into the formats. The table starts with '-' in both
		/// places.
		/// </summary>
		private string m_strDelimitPair = "--" ;

		/// <summary>Default constructor</summary>
		protected internal DateFormInfo()
		{
			m_tripdfs = new TripDateForm[]
			{
				new TripDateForm(01, "yyyy-MM-dd"),
				new TripDateForm(02, "yyyy-M-d"),
				new TripDateForm(03, "yy-M-d"),
				new TripDateForm(04, "yyyy-MMM-d"),
				new TripDateForm(05, "yy-MMM-d"),

				new TripDateForm(06, "MM-dd-yyyy"),
				new TripDateForm(07, "M-d-yyyy"),
				new TripDateForm(08, "M-d-yy"),
				new TripDateForm(09, "MMM-d-yyyy"),
				new TripDateForm(10, "MMM-d-yy"),

				new TripDateForm(11, "dd-MM-yyyy"),
				new TripDateForm(12, "d-M-yyyy"),
				new TripDateForm(13, "d-M-yy"),
				new TripDateForm(14, "d-MMM-yyyy"),
				new TripDateForm(15, "d-MMM-yy"),

				new TripDateForm(16, "yyyyMMdd"),
				new TripDateForm(17, "yyMMdd")
			} ;
		}

		private string DateDelimiter
		{
			set
			{
				// The same pair (case ignored) or a value that is not exactly two characters
				// leaves the formats unchanged. A null value throws.
				if (m_strDelimitPair.ToUpper().Equals(value.ToUpper()) || value.Length != 2)
					return ;

				char newFirst = value[0] ;
				char newSecond = value[1] ;
				char oldFirst = m_strDelimitPair[0] ; 
				char oldSecond = m_strDelimitPair[1] ;

				StringBuilder sb ;
				int count = 0 ;

				// The old pair is captured above, before this assignment, and is used to find the
				// characters to replace.
				m_strDelimitPair = value ; 

				for (int i = 0 ; i < m_tripdfs.Length ; i++)
				{
					// the date form delimiters are both "-", just insert the 
					// new delimiters in place of the old ones.
					sb = new StringBuilder() ;
					count = 0 ;
					for (int n = 0 ; n < m_tripdfs[i].format.Length ; n++)
					{
						char c = m_tripdfs[i].format[n] ;
						// The first old-first delimiter gets the new first character, and each
						// later old-second one gets the new second. With pair "/.", "yyyy-MM-dd"
						// becomes "yyyy/MM.dd". Forms 16 and 17 have no delimiters and stay the
						// same.
						if (count == 0 && c == oldFirst)
						{
							sb.Append(newFirst) ;
							count++ ;
						}
						else if (count > 0 && c == oldSecond)
						{
							sb.Append(newSecond) ;
							count++ ;
						}
						else
							sb.Append(c) ;
					}
					m_tripdfs[i].format = sb.ToString() ;
				}
			}
		}

		/// <summary>
		/// Returns the date form corresponding to the session date form set by user.
		/// </summary>
		public TripDateForm GetFormatter(Toolkit api)
		{
			if (m_nDateForm < 1)
			{
				string delimitPair ;
				// The server fills both the form number and the delimiter pair. A status with bit
				// 0 clear counts as failure.
				int status = api.TdbSessionInfo(ESessionInfoType.SESSIONINFO_DATEFORM, out delimitPair, out m_nDateForm) ;
				if ((status & 1) == 0)
					throw new TripNetException(status, api.StatusText);
				this.DateDelimiter = delimitPair ;
			}
			// The server's number must be between 1 and 17; number n is element n-1.
			return m_tripdfs[m_nDateForm - 1] ;
		}

		/// <summary>
		/// Return the corresponding date form object specified by <c>dateFormat</c>.
		/// Raises <c>ValroDex.Trip.Net.TripNetException</c> if argument out of range.
		/// </summary>
		/// <param name="dateFormat">The date form number, beginning at 1.</param>
		/// <returns>The TRIP date form object</returns>
		public TripDateForm getFormatter(int dateFormat)
		{
			if (dateFormat < 1 || dateFormat > m_tripdfs.Length)
				throw new TripNetException("Invalid date format argument (" + dateFormat + ") - must be 1..17") ;
			return m_tripdfs[dateFormat -1] ;
		}

		/// <summary>
		/// Changes TRIP month date names to Language Month names.
		/// </summary>
		/// <remarks>
		/// Changes TRIP date form to Language/Culture date form.
		/// To do this, it will first read the local date format, reformat TRIP date
		/// form, and then modify the culture's months and date format.
		/// </remarks>
		protected internal void Reformat(Toolkit api)
		{
			int i = 0 ;
			if (m_months == null)
				m_months = new string[12];

			// Each English abbreviation is passed by ref so that TdbShellSymbol can replace it.
			m_months[0] = "JAN";
			m_months[1] = "FEB";
			m_months[2] = "MAR";
			m_months[3] = "APR";
			m_months[4] = "MAY";
			m_months[5] = "JUN";
			m_months[6] = "JUL";
			m_months[7] = "AUG";
			m_months[8] = "SEP";
			m_months[9] = "OCT";
			m_months[10] = "NOV";
			m_months[11] = "DEC";
			for (i = 0 ; i < 12 ; i++)
				api.TdbShellSymbol(ref m_months[i]);

			string delimitPair = m_strDelimitPair ;
			// The server is asked only when no form number is known. If that call fails, the "--"
			// pair is used instead of throwing.
			if (m_nDateForm < 1 && (api.TdbSessionInfo(ESessionInfoType.SESSIONINFO_DATEFORM, out delimitPair, out m_nDateForm) & 1) == 0)
				delimitPair = "--";

			// InvariantInfo is read-only, so a clone is changed.
			System.Globalization.DateTimeFormatInfo dt = (System.Globalization.DateTimeFormatInfo)System.Globalization.DateTimeFormatInfo.InvariantInfo.Clone() ;
			// this replaces current culture month names, so it sync up with TRIP month names.
			string[] names = dt.AbbreviatedMonthNames ;
			i = 0 ;
			// Only as many entries as m_months holds (12) are overwritten; the 13th abbreviated
			// name is left as it was.
			foreach(string month in m_months)
				names[i++] = month ;
			dt.AbbreviatedMonthNames = names ;

			// The delimiters are swapped before ApplySymbols, so each form gets its final pattern.
			this.DateDelimiter = delimitPair ;

			// re-setting the symbols for the format objects.
			for (i = 0 ; i < m_tripdfs.Length ; i++)
				m_tripdfs[i].ApplySymbols(dt) ;
		}

		/// <summary>
		/// Reformats TRIP date forms base on current culture date format.
		/// </summary>
		/// <param name="dateFormNum">TRIP date form number</param>
		/// <param name="dateFormSep">Date form separator</param>
		/// <param name="monthNames">Array of TRIP month names 12 elements</param>
		internal void reformat(int dateFormNum, string dateFormSep, string[] monthNames)
		{
			int i = 0 ;
			this.m_months = monthNames ;
			// Unlike Reformat, this starts from the current culture. A monthNames array longer
			// than the culture's array throws IndexOutOfRangeException.
			DateTimeFormatInfo dt = (DateTimeFormatInfo)DateTimeFormatInfo.CurrentInfo.Clone();
			string[] names = dt.AbbreviatedMonthNames ;
			foreach(string month in m_months)
				names[i++] = month ;
			dt.AbbreviatedMonthNames = names ;

			// A separator that is not exactly two characters leaves the delimiters as they were.
			DateDelimiter = dateFormSep;

			for (i = 0 ; i < m_tripdfs.Length ; i++)
				m_tripdfs[i].ApplySymbols(dt) ;
		}

		/// <summary>
		/// Extracts current Cultural Info's Date format and translate it to TRIP date form.
		/// </summary>
		/// <param name="dateFormNum">out: the TRIP date form number</param>
		/// <param name="dateFormSep">out: date form delimiter</param>
		/// <param name="monthNames">out: string array of 12 TRIP month names</param>
		internal void GetLocalDateFormat(out int dateFormNum, out string dateFormSep, out string[] monthNames)
		{
			int i ;
			bool bFound ;
			char cCurrent = 'X'; 
			string str = "", tripDateFormat = "";
			dateFormNum = 0;

			DateTimeFormatInfo dt = DateTimeFormatInfo.CurrentInfo;

			monthNames = new string[dt.AbbreviatedMonthNames.Length];

			for (i = 0 ; i < dt.AbbreviatedMonthNames.Length ; i++)
				monthNames[i] = dt.AbbreviatedMonthNames[i] ;

			dateFormSep = "" ;

			// The short date pattern is split into runs of equal characters. "dd/MM/yyyy" gives
			// dd, /, MM, /, yyyy, which maps to "dd-MM-yyyy" with separators "//".
			char[] carr = dt.ShortDatePattern.ToCharArray();

			for (i = 0 ; i < carr.Length ; i++)
			{
				if (i == 0)
					cCurrent = carr[0];

				if (cCurrent == carr[i])
					str += carr[i].ToString();
				else
				{
					if (str.CompareTo("d") == 0)
						tripDateFormat	+= "d" ;
					else if (str.CompareTo("dd") == 0)
						tripDateFormat += "dd" ;
					else if (str.CompareTo("M") == 0)
						tripDateFormat += "M" ;
					else if (str.CompareTo("MM") == 0)
						tripDateFormat += "MM" ;
					else if (str.CompareTo("MMM") == 0)
						tripDateFormat += "MMM" ;
					else if (str.CompareTo("yy") == 0)
						tripDateFormat += "yy" ;
					else if (str.CompareTo("yyyy") == 0)
						tripDateFormat += "yyyy" ;
					else if (str.Length == 1)
					{
						// Any other one-character run is taken as a separator and written as '-',
						// the delimiter the table uses.
						dateFormSep = dateFormSep + str ;
						tripDateFormat += "-" ;
					}
					else
					{
						// exception
						throw new TripNetException("Cannot map the local date pattern \"" + dt.ShortDatePattern + "\" to a TRIP date form.");
					}
					// The next run starts with the character that ended this one.
					str = new String(carr[i], 1);
				}
				cCurrent = carr[i];
			}

			// The last run is never closed inside the loop, so it is mapped here. A trailing
			// separator throws.
			if (str.Length > 0)
			{
				if (str.CompareTo("d") == 0)
					tripDateFormat	+= "d" ;
				else if (str.CompareTo("dd") == 0)
					tripDateFormat += "dd" ;
				else if (str.CompareTo("M") == 0)
					tripDateFormat += "M" ;
				else if (str.CompareTo("MM") == 0)
					tripDateFormat += "MM" ;
				else if (str.CompareTo("MMM") == 0)
					tripDateFormat += "MMM" ;
				else if (str.CompareTo("yy") == 0)
					tripDateFormat += "yy" ;
				else if (str.CompareTo("yyyy") == 0)
					tripDateFormat += "yyyy" ;
				else
				{
					// exception
					throw new TripNetException("Cannot map the local date pattern \"" + dt.ShortDatePattern + "\" to a TRIP date form.");
				}
			}

			// date form used by trip is indistinguishable from the delimiters,
			// only the position of the delimiters is used to identify them.
			
			bFound = false ;
			// The comparison is with the table's current format strings, which hold whatever
			// delimiters were set last.
			foreach (TripDateForm df in m_tripdfs)
			{
				if (df.format.Equals(tripDateFormat))
				{
					dateFormNum = df.number ;
					bFound = true ;
					break;
				}
			}
			
			if (!bFound)
				throw new TripNetException("Cannot map the local date pattern \"" + tripDateFormat +"\" to a TRIP date form.");

			// Forms 1 to 15 contain two delimiters, so exactly two separator characters are
			// needed; forms 16 and 17 have none.
			if (dateFormNum <= 15 && dateFormSep.Length != 2)
				throw new TripNetException("Cannot map the local date pattern \"" + tripDateFormat +"\" to a TRIP date form - required number of date separators are 2.");
		}
	}
}
