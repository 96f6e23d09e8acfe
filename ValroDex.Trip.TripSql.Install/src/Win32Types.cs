using System;

namespace ValroDex.Trip.TripSql.Install
{

    // -------------------------------------------------------------------------
    //  Windows constants used by the registry imports
    // -------------------------------------------------------------------------
    //
    /// <summary>
    /// Registry view flags of the access mask (samDesired).
    /// </summary>
    internal enum Win32RegSAM
    {
        /// <summary>
        /// KEY_WOW64_64KEY and KEY_WOW64_32KEY. When OR'ed into an access mask, they select the
        /// registry view whatever the bitness of the running process.
        /// </summary>
        WOW64_64Key = 0x0100,
        WOW64_32Key = 0x0200
    }
    //
    /// <summary>
    /// System error codes returned by the registry functions.
    /// </summary>
    internal class Win32ErrorCode
    {
        /// <summary>
        /// Only the codes the registry wrappers test for. Any other code is passed to
        /// Win32Error.GetLastMessage for the exception text.
        /// </summary>
        public const int SUCCESS              = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
    }
    //
    /// <summary>
    /// Registry value types.
    /// </summary>
    internal enum REG_VALUE_TYPE
    {
        REG_NONE      = 0,
        REG_SZ        = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY    = 3,
        REG_DWORD     = 4
    }
    //
    /// <summary>
    /// Facts about the operating system the installer runs on.
    /// </summary>
    internal class Win32OSInfo
    {
        /// <summary>
        /// True on 64-bit Windows even when this process runs as 32-bit.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
