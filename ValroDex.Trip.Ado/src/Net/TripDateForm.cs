using System;
using System.Globalization;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// A TRIP date form: its number and its .NET date format.
	/// </summary>
	/// <internalexclude/>
	internal class TripDateForm
	{
		public int number ;
		public string format ;
		/// <summary>
		/// Invariant symbols apply until ApplySymbols is called, so month names stay English.
		/// </summary>
		private DateTimeFormatInfo m_symbols = DateTimeFormatInfo.InvariantInfo ;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="number">TRIP date form number, beginning at 1</param>
		/// <param name="format">the date format, "-" standing for the separators</param>
		public TripDateForm(int number, string format)
		{
			this.number = number ;
			this.format = format ;
		}

		/// <summary>
		/// Sets the symbols (month names, separators) used to read and write dates in this form.
		/// </summary>
		public void ApplySymbols(DateTimeFormatInfo dt)
		{
			m_symbols = dt ;
		}

		/// <summary>
		/// Reads a date written in this form.
		/// </summary>
		public DateTime Parse(string text)
		{
			// The trimmed text must match format exactly. Anything else throws a FormatException.
			return DateTime.ParseExact(text.Trim(), format, m_symbols) ;
		}

		/// <summary>
		/// Writes a date in this form.
		/// </summary>
		public string Format(DateTime date)
		{
			// This uses the same symbols as Parse, so a date written here reads back with Parse.
			return date.ToString(format, m_symbols) ;
		}
	}
}
