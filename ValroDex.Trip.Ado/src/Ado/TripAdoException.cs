using System;

namespace ValroDex.Trip.Ado
{
    ///<summary>
    /// The exception raised by the TRIPado data provider.
    ///</summary>
    public class TripAdoException : Exception
    {
        ///<summary>
        /// Initializes a new TripAdoException with its message.
        ///</summary>
        public TripAdoException(string message) : base(message)
        {
        }
    }
}
