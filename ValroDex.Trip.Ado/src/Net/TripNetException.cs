using System;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// The exception raised when a TRIPnet request fails, or a TRIP date form
	/// can not be had.
	/// </summary>
	public class TripNetException : Exception
	{
		/// <summary>
		/// Constructor for a failed request
		/// </summary>
		/// <param name="status">the status the server answered (the exception's HResult)</param>
		/// <param name="text">the server's text for it</param>
		public TripNetException(int status, string text) : base(text)
		{
			// Carries the server's status so that a catcher can read it from HResult. The
			// text-only constructor leaves the default HResult.
			HResult = status;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public TripNetException(string text) : base(text)
		{
		}
	}
}
