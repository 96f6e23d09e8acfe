namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The exception raised for a fault reported by the TRIPsql engine.
    ///</summary>
    public class TripSqlException : TripAdoException
    {
        ///<summary>
        /// Initializes a new TripSqlException from the engine's fault.
        ///</summary>
        public TripSqlException(int code, string context, string source, string text) : base(text)
        {
            // The engine's fault code becomes HResult; the context argument is not kept.
            HResult = code;
            Source = source;
        }
    }
}
