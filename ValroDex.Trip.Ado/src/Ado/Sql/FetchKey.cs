using System;
using System.Text;
using ValroDex.Trip.Sqlengine.Api;

namespace ValroDex.Trip.Ado.Sql
{
    ///<summary>
    /// The key of a long value (LONG VARCHAR or LONG VARBINARY) kept on the server
    /// and fetched on demand.
    ///</summary>
    internal class FetchKey
    {
        private string m_strKey;
        private TripSqlType m_type;
        private string m_strEncoding;

        ///<summary>
        /// Initializes a key to a value of the given type.
        ///</summary>
        public FetchKey(string key, TripSqlType type, string encoding)
        {
            m_strKey = key;
            m_type = type;
            m_strEncoding = encoding;
        }

        ///<summary>
        /// Fetches the value: the text of a LONG VARCHAR, decoded with the encoding the
        /// answer names, or the bytes of a LONG VARBINARY.
        ///</summary>
        public object GetValue(TripSqlConnection connection)
        {
            TripSqlResult result = connection.Api.getObject(m_strKey);
            if (!result.Succeeded)
            {
                throw new TripAdoException("Unable to fetch long value: " + result.ReturnMsg);
            }
            // A null DataObject counts as empty. A LONG VARBINARY then comes back as zero bytes
            // and a LONG VARCHAR as "", never as null.
            byte[] data = (result.DataObject != null) ? result.DataObject : new byte[0];
            if (m_type == TripSqlType.LongVarBinary)
            {
                return data;
            }
            // The encoding named in the answer wins. The key's own encoding is used only when the
            // answer names none, and the session's encoding only when neither has one.
            string encoding = (result.Encoding.Length > 0) ? result.Encoding : m_strEncoding;
            Encoding enc = string.IsNullOrEmpty(encoding) ? connection.GetEncoding() : Encoding.GetEncoding(encoding);
            return enc.GetString(data);
        }
    }
}
