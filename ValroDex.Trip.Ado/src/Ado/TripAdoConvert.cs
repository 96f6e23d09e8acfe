using System;
using System.Text;

namespace ValroDex.Trip.Ado
{
    ///<summary>
    /// Conversions of TRIP data to CLR values.
    ///</summary>
    internal class TripAdoConvert
    {
        ///<summary>
        /// Decodes a range of bytes; the string ends at a NUL, as the server's C strings do.
        ///</summary>
        public static string ToString(Encoding enc, byte[] bytes, int offset, int length)
        {
            // Null or empty input gives an empty string, never null.
            if (bytes == null || length <= 0)
            {
                return "";
            }
            // The NUL is searched for only inside the range. The bytes A, B, 0, C with length 4
            // decode as "AB"; with no NUL, all length bytes are decoded.
            int end = Array.IndexOf(bytes, (byte)0, offset, length);
            return enc.GetString(bytes, offset, (end < 0 ? offset + length : end) - offset);
        }

        ///<summary>
        /// Converts a value to a Boolean: numbers are true when not zero, and text may
        /// say true/false, yes/no, y/n or a number.
        ///</summary>
        public static bool ToBoolean(object value)
        {
            string text = value as string;
            if (text == null)
            {
                // Non-string values go to Convert.ToBoolean, so null gives false.
                return Convert.ToBoolean(value);
            }
            switch (text.Trim().ToUpperInvariant())
            {
                case "TRUE":
                case "YES":
                case "Y":
                    return true;
                case "FALSE":
                case "NO":
                case "N":
                    return false;
                default:
                    // Any other text must be an invariant number: "0" and "0.0" are false, "2" is
                    // true, and anything else throws FormatException.
                    return Convert.ToDouble(text, System.Globalization.CultureInfo.InvariantCulture) != 0;
            }
        }
    }
}
