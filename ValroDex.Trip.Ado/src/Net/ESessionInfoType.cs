using System;

namespace ValroDex.Trip.Net
{
	/// <summary>
	/// Kinds of session information that TdbSessionInfo asks the server for.
	/// </summary>
	/// <internalexclude/>
	internal enum ESessionInfoType
	{
		/// <summary>
		/// Passed to TdbSessionInfo to read the session's date form number and delimiter pair.
		/// </summary>
		SESSIONINFO_DATEFORM = 1
	}
}
