using System;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// The exception raised when a TRIPnet request fails, or a TRIP date form
	/// can not be had.
	/// </summary>
	public class TripNetException : Exception
	{
		private int m_nStatus;

		/// <summary>
		/// Constructor for a failed request
		/// </summary>
		/// <param name="status">the status the server answered</param>
		/// <param name="text">the server's text for it</param>
		public TripNetException(int status, string text) : base(text)
		{
			m_nStatus = status;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public TripNetException(string text) : base(text)
		{
		}

		/// <summary>The status of the failed request (0 when none)</summary>
		public int Status
		{
			get { return m_nStatus; }
		}
	}
}
