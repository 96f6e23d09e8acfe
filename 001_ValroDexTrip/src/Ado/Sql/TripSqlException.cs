namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The exception raised for a fault reported by the TRIPsql engine.
    ///</summary>
    public class TripSqlException : TripAdoException
    {
        private int m_nCode;
        private string m_strContext;

        ///<summary>
        /// Initializes a new TripSqlException from the engine's fault.
        ///</summary>
        public TripSqlException(int code, string context, string source, string text) : base(text)
        {
            m_nCode = code;
            m_strContext = context;
            Source = source;
        }

        ///<summary>
        /// Gets the fault code.
        ///</summary>
        public int Code
        {
            get { return m_nCode; }
        }

        ///<summary>
        /// Gets the fault's context.
        ///</summary>
        public string Context
        {
            get { return m_strContext; }
        }
    }
}
