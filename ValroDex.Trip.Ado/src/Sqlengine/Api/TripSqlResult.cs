/*
 * Holds one reply from the engine: a status code and message plus the reply bytes, which are read
 * either as XML or as a raw object depending on how the result was created. CreateInstance is the
 * only way to build one. It tells a failed call from a successful one by the Toolkit status and
 * copies the relevant fields from the FilterData. Properties then expose the status bits, the
 * payload, and its type and encoding.
 */
#region Using Directives

using System;
using System.Text;
using ValroDex.Trip.Net;

#endregion

namespace ValroDex.Trip.Sqlengine.Api
{

#region Class TripSqlResult ------------------------------------------------

/// <summary>
/// A wrapper around the native TRIP Engine API.
/// </summary>
class TripSqlResult
    {
    #region Constructor

    /// <summary>
    /// These defaults describe a result that no factory call has filled.
    /// </summary>
    private TripSqlResult()
        {
        m_nReturnCode = 0;
        m_strReturnMsg = "Unused TripSqlResult object";

        m_xmlData = null;
        m_bIsDataObject = false;

        m_strEnc = "";
        m_strType = "";
        }
    #endregion

    #region Public properties

    /// <summary>
    /// Determines if the request was succesful or not
    /// </summary>
    public bool Succeeded
        {
        get
            {
            // Odd return codes count as success, e.g. 3 succeeds and 2 fails.
            if ((m_nReturnCode & 1) != 1)
                return false;

            return true;
            }
        }

    #endregion

    #region Factory methods

    internal static TripSqlResult CreateInstance(Toolkit api, FilterData fd)
        {
        return CreateInstance(api, fd, false);
        }

    internal static TripSqlResult CreateInstance(Toolkit api, FilterData fd, bool bIsDataObject)
        {
        TripSqlResult ntResult = new TripSqlResult();

        // An even Toolkit status is a failed call. The code comes from the Toolkit, and the
        // message falls back from the filter's error text to the Toolkit's status text to 'Error
        // #' plus the code.
        if ((api.StatusCode & 1) != 1)
            {
            ntResult.m_xmlData = fd.buffer;
            ntResult.m_nReturnCode = api.StatusCode;

            if (fd.errortext.Length > 0)
                ntResult.m_strReturnMsg = fd.errortext;
            else if (api.StatusText.Length > 0)
                ntResult.m_strReturnMsg = api.StatusText;
            else
                ntResult.m_strReturnMsg = "Error #" + api.StatusCode.ToString();
            }
        else
            {
            // On success the buffer moves into the result and the FilterData reference is cleared;
            // the engine's own error code becomes the return code.
            ntResult.m_xmlData = fd.buffer;
            fd.buffer = null;

            ntResult.m_nReturnCode = fd.errorcode;
            ntResult.m_strReturnMsg = fd.errortext;

            // A TEXT reply carries its encoding after the first newline and is typed LONG VARCHAR.
            // A STRING reply is typed LONG VARBINARY, and any other reply keeps an empty type.
            if (fd.filter_arguments.StartsWith("TEXT"))
                {
                int pos = fd.filter_arguments.IndexOf('\n');
                if (pos > 0)
                    ntResult.m_strEnc = fd.filter_arguments.Substring(pos + 1);

                ntResult.m_strType = "LONG VARCHAR";
                }
            else if (fd.filter_arguments.StartsWith("STRING"))
                {
                ntResult.m_strType = "LONG VARBINARY";
                }

            // Only successful calls can be marked as data objects.
            ntResult.m_bIsDataObject = bIsDataObject;
            }

        ntResult.m_tripnet = api;

        return ntResult;
        }

    #endregion

    #region Public properties

    public int ReturnCode
        {
        get
            {
            return m_nReturnCode;
            }
        }

    public bool IsDataObject
        {
        get
            {
            return m_bIsDataObject;
            }
        }

    public string Encoding
        {
        get
            {
            return m_strEnc;
            }
        }

    public string ReturnMsg
        {
        get
            {
            return m_strReturnMsg;
            }
        }

    public bool MoreData
        {
        get
            {
            // Bit 2 of the return code signals further data, e.g. a code of 3 is a success with
            // more data.
            if ((m_nReturnCode & 2) != 0)
                return true;

            return false;
            }
        }

    /// <summary>
    /// Xml and DataObject expose the same buffer, and exactly one of them returns it, chosen by
    /// IsDataObject.
    /// </summary>
    public byte[] Xml
        {
        get
            {
            if (!m_bIsDataObject)
                return m_xmlData;

            return null;
            }
        }

    public byte[] DataObject
        {
        get
            {
            if (!m_bIsDataObject)
                return null;

            return m_xmlData;
            }
        }

    public int Size
        {
        // Counts the buffer however it is exposed, so a data object still has a nonzero Size.
        get
            {
            if (m_xmlData == null)
                return 0;

            return m_xmlData.Length;
            }
        }

    public string ObjectType
        {
        get
            {
            return m_strType;
            }
        }

    internal Toolkit Toolkit
        {
        get
            {
            return m_tripnet;
            }
        }

    #endregion

    #region Diagnostic helper method - ToString

    public override string ToString()
        {
        String encoding;

        // Uses the reply's own encoding when known, otherwise the Toolkit's Unicode setting. Any
        // exception, such as an unknown encoding name or a null buffer, yields an empty string.
        if (m_strEnc.Length > 0)
            encoding = m_strEnc;
        else if (m_tripnet.UseUnicode)
            encoding = "UTF-8";
        else
            encoding = "Windows-1252";

        try
            {
            System.Text.Decoder decoder = System.Text.Encoding.GetEncoding(encoding).GetDecoder();
            Char[] chars = new Char[decoder.GetCharCount(m_xmlData, 0, m_xmlData.Length)];
            int ccount = decoder.GetChars(m_xmlData, 0, m_xmlData.Length, chars, 0);
            return new String(chars, 0, ccount);
            }
        catch (Exception)
            {
            return "";
            }
        }

    #endregion

    #region internal data

    int m_nReturnCode;
    string m_strReturnMsg;

    byte[] m_xmlData;
    bool m_bIsDataObject;

    string m_strEnc;
    string m_strType;

    Toolkit m_tripnet;

    #endregion
    }
//**************************************************************************

#endregion
}
