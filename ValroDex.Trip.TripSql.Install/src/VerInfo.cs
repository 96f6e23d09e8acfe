namespace ValroDex.Trip.TripSql.Install
{
    /// <summary>
    /// Version information of the product being installed.
    /// </summary>
    internal class VerInfo
    {
        /// <summary>
        /// Release code of TRIPsql 8.0.0.0, written to the registry as a DWORD
        /// (major * 1000000 + minor * 10000 + build * 100 + revision).
        /// </summary>
        public const uint RELEASECODE = 8000000;
    }
}
