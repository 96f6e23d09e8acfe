/*
 * Reads, writes and deletes Windows registry keys and values through direct advapi32 calls, with
 * public 32 and 64 wrappers that each pass a registry-view flag to one private worker. Each worker
 * opens or creates the key with an access mask built from the constants below plus that flag, does
 * one operation, and closes the handle in a finally block. Reads return null when the key can't be
 * opened, writes throw with text from Win32Error, and deletes treat a missing key or value as
 * nothing to do. After a write or delete, Win32Notifications.RegistryKeyChanged is called with the
 * affected key name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ValroDex.Trip.TripSql.Install
{
    /// <summary>
    /// Stateless static helper: every call opens its own handle and closes it before returning, so
    /// calls don't depend on each other or need any order.
    /// </summary>
    internal class Win32Registry
    {
        /// <summary>
        /// Standard Win32 access-right bits; each worker ORs only the bits its operation needs into
        /// one access mask.
        /// </summary>
        private const int DELETE_ACCESS = 0x00010000;
        private const int READ_CONTROL = 0x00020000;
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_SET_VALUE = 0x0002;
        private const int KEY_CREATE_SUB_KEY = 0x0004;
        private const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private const int KEY_NOTIFY = 0x0010;

        /// <summary>
        /// The out handle is a uint, and every worker closes it only when it is nonzero, so a zero
        /// handle means nothing was opened.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out uint phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(uint hKey);

        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved, ref REG_VALUE_TYPE lpType, StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Same native function as RegQueryValueEx, but with null data and size pointers so only
        /// the value's type is reported and nothing is copied.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", SetLastError = true)]
        public static extern int RegGetValueType(uint hKey, string lpValueName, int lpReserved, ref REG_VALUE_TYPE lpType, IntPtr lpData, IntPtr lpcbData);

        /// <summary>
        /// Same native function again, with the data buffer bound to a single uint so a REG_DWORD
        /// can be read straight into a managed variable.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", SetLastError = true)]
        public static extern int RegQueryIntValue(uint hKey, string lpValueName, int lpReserved, ref REG_VALUE_TYPE lpType, ref uint lpData, ref uint lpcbData);

        [DllImport("advapi32.dll",SetLastError=true)]
        public static extern int RegCreateKeyEx(UIntPtr hKey, string lpSubKey, int lpReserved, string lpClassOPT, uint ulOptions, int samDesired, UIntPtr lpSecurityAttributes, out uint phkResult, out uint plDisposition);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegSetValueEx(uint hKey, string lpValueName, uint ulReserved, REG_VALUE_TYPE ulType, string lpData, uint cbData);

        /// <summary>
        /// Overload for raw binary data; SetRegKey for uint uses it with a 4-byte unmanaged buffer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegSetValueEx(uint hKey, string lpValueName, uint ulReserved, REG_VALUE_TYPE ulType, IntPtr lpData, Int32 cbData);

        /// <summary>
        /// The samDesired argument picks which registry view the sub-key is deleted from, so
        /// DelRegKey passes the same view flag it used to open the parent.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKeyEx(uint hKey, string lpSubKey, int samDesired, uint Reserved);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteValue(uint hKey, string lpSubKey);

        // Need to use .NET StringBuilder here because C++ client code needs to
        // pre-allocate memory to enumerate the sub-keys
        [DllImport("advapi32.dll")]
        private static extern int RegEnumKeyEx(uint hkey, uint index, StringBuilder lpName, ref uint lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, out long lpftLastWriteTime);

        /// <summary>
        /// Reads one value as a string from the 64-bit view; returns null if the key can't be
        /// opened or the value isn't a string or DWORD.
        /// </summary>
        public static string GetRegKey64(Win32RegHive inHive, string inKeyName, string inPropertyName)
        {
            return GetRegKey(inHive, inKeyName, Win32RegSAM.WOW64_64Key, inPropertyName);
        }

        public static string GetRegKey32(Win32RegHive inHive, string inKeyName, string inPropertyName)
        {
            return GetRegKey(inHive, inKeyName, Win32RegSAM.WOW64_32Key, inPropertyName);
        }

        /// <summary>
        /// Two-step read: first ask only for the value's type, then read it with a buffer that fits
        /// that type. Only REG_SZ, REG_EXPAND_SZ and REG_DWORD produce a result; all other types,
        /// including a missing value, give null.
        /// </summary>
        private static string GetRegKey(Win32RegHive inHive, string inKeyName, Win32RegSAM in32or64key, string inPropertyName)
        {
            uint hKey = 0;

            try
            {
                // Read-only access plus the view flag; no write bits are requested.
                int sam = READ_CONTROL | KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE | (int)in32or64key;
                int intReturn = RegOpenKeyEx(inHive.Id, inKeyName, 0, sam, out hKey);

                // Failure to open returns null rather than throwing, so callers can't tell a
                // missing key from a denied one.
                if (intReturn != Win32ErrorCode.SUCCESS)
                    return null;

                // Get data type
                REG_VALUE_TYPE keyType = REG_VALUE_TYPE.REG_NONE;
                uint dataLength = 0;

                // The return code is ignored. If the value doesn't exist, keyType stays REG_NONE
                // and the final else returns null.
                RegGetValueType(hKey, inPropertyName, 0, ref keyType, IntPtr.Zero, IntPtr.Zero);

                // REG_EXPAND_SZ is returned as stored; RegQueryValueEx doesn't expand environment
                // variables.
                if (keyType == REG_VALUE_TYPE.REG_SZ || keyType == REG_VALUE_TYPE.REG_EXPAND_SZ)
                {
                    StringBuilder s = new StringBuilder(1024);
                    // dataLength is in/out: it gives the buffer size on entry and receives the
                    // byte count written.
                    dataLength = 1024;

                    RegQueryValueEx(hKey, inPropertyName, 0, ref keyType, s, ref dataLength);

                    return s.ToString();
                }
                else if (keyType == REG_VALUE_TYPE.REG_DWORD)
                {
                    uint data = 0;
                    dataLength = 4;     // Read only 4 bytes as it is a DWORD

                    RegQueryIntValue(hKey, inPropertyName, 0, ref keyType, ref data, ref dataLength);

                    // Returned in decimal, e.g. a stored 0x10 comes back as "16".
                    return data.ToString();
                }
                else
                    return null;
            }
            finally
            {
                // Runs on every return path, including the early null returns inside the try.
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        }

        public static string[] GetRegSubKeys32(Win32RegHive inHive, string inKeyName)
        {
            return GetRegSubKeys(inHive, inKeyName, Win32RegSAM.WOW64_32Key);
        }

        public static string[] GetRegSubKeys64(Win32RegHive inHive, string inKeyName)
        {
            return GetRegSubKeys(inHive, inKeyName, Win32RegSAM.WOW64_64Key);
        }

        /// <summary>
        /// Lists the direct sub-key names of a key, or returns null if the key can't be opened or
        /// has no sub-keys, so callers must check for null instead of an empty array.
        /// </summary>
        private static string[] GetRegSubKeys(Win32RegHive inHive, string inKeyName, Win32RegSAM in32or64key)
        {
            uint hKey = 0;
            List<string> lstSubKeys = null;

            try
            {
                // KEY_ENUMERATE_SUB_KEYS is the bit RegEnumKeyEx needs; the rest match the read
                // path plus KEY_NOTIFY.
                int sam = READ_CONTROL | KEY_NOTIFY | KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE | (int)in32or64key;
                int intReturn = RegOpenKeyEx(inHive.Id, inKeyName, 0, sam, out hKey);

                if (intReturn != Win32ErrorCode.SUCCESS)
                    return null;

                // Get sub-keys
                uint lIndex = 0;
                // Size of the name buffer in characters, shared by the StringBuilder capacity and
                // the in/out length argument.
                uint cbName = 1024;
                long lastWriteTime = 0;
                StringBuilder sbKeyName = new StringBuilder((int)cbName);

                // Enumerates by index from 0 and stops at the first non-success result, which
                // includes running past the last sub-key.
                while (RegEnumKeyEx(hKey,
                       lIndex,
                       sbKeyName,
                       ref cbName,
                       IntPtr.Zero,
                       IntPtr.Zero,
                       IntPtr.Zero,
                       out lastWriteTime) == Win32ErrorCode.SUCCESS)
                {
                    // The list is created on the first name only, which is why a key without
                    // sub-keys yields null.
                    if (lstSubKeys == null)
                        lstSubKeys = new List<string>();

                    lstSubKeys.Add(sbKeyName.ToString());

                    lIndex++;
                    // RegEnumKeyEx overwrote cbName with the last name's length, so it is reset
                    // before each call to give the full buffer size again.
                    cbName = 1024;
                }
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }

            if (lstSubKeys != null)
                return lstSubKeys.ToArray();
            else
                return null;
        }

        public static void SetRegKey32(Win32RegHive inHive, string inKeyName, bool inCreateKey, string inPropertyName, string inPropertyValue)
        {
            SetRegKey(inHive, inKeyName, inCreateKey, Win32RegSAM.WOW64_32Key, inPropertyName, inPropertyValue);
        }

        public static void SetRegKey64(Win32RegHive inHive, string inKeyName, bool inCreateKey, string inPropertyName, string inPropertyValue)
        {
            SetRegKey(inHive, inKeyName, inCreateKey, Win32RegSAM.WOW64_64Key, inPropertyName, inPropertyValue);
        }

        public static void SetRegKey32(Win32RegHive inHive, string inKeyName, bool inCreateKey, string inPropertyName, uint inPropertyValue)
        {
            SetRegKey(inHive, inKeyName, inCreateKey, Win32RegSAM.WOW64_32Key, inPropertyName, inPropertyValue);
        }

        public static void SetRegKey64(Win32RegHive inHive, string inKeyName, bool inCreateKey, string inPropertyName, uint inPropertyValue)
        {
            SetRegKey(inHive, inKeyName, inCreateKey, Win32RegSAM.WOW64_64Key, inPropertyName, inPropertyValue);
        }

        /// <summary>
        /// Writes a REG_SZ value. With inCreateKey, RegCreateKeyEx opens the key or creates it and
        /// any missing parents; without it, the key must already exist. Any failure throws, and the
        /// notification runs only after a successful write.
        /// </summary>
        private static void SetRegKey(Win32RegHive inHive, string inKeyName, bool inCreateKey, Win32RegSAM in32or64key, string inPropertyName, string inPropertyValue)
        {
            uint regKeyHandle = 0;

            try
            {
                int intReturn;
                uint disposition = 0;
                int sam = READ_CONTROL | KEY_SET_VALUE | (int)in32or64key;

                // Creating a key needs KEY_CREATE_SUB_KEY on top of the write mask.
                if (inCreateKey)
                {
                    sam |= KEY_CREATE_SUB_KEY;

                    intReturn = RegCreateKeyEx(inHive.Id, inKeyName, 0, string.Empty, 0, sam, UIntPtr.Zero, out regKeyHandle, out disposition);
                }
                else
                {
                    intReturn = RegOpenKeyEx(inHive.Id, inKeyName, 0, sam, out regKeyHandle);
                }

                // Throwing here skips both the write and the notification; the finally still
                // closes any handle.
                if (intReturn != Win32ErrorCode.SUCCESS)
                    throw new Exception("Unable to open/create registry key " + inKeyName + " for writing. " + Win32Error.GetLastMessage(intReturn));

                if (intReturn == Win32ErrorCode.SUCCESS)
                {
                    // The byte count adds one for the terminating null, e.g. "abc" gives 3 + 1 =
                    // 4.
                    intReturn = RegSetValueEx(regKeyHandle, inPropertyName, 0, REG_VALUE_TYPE.REG_SZ, inPropertyValue, (uint)(Encoding.Default.GetByteCount(inPropertyValue) + 1));

                    if (intReturn != Win32ErrorCode.SUCCESS)
                        throw new Exception("Unable to write value " + inPropertyName + " to registry key " + inKeyName + ". " + Win32Error.GetLastMessage(intReturn));
                }

                // Reached only if both the open and the write succeeded, since each failure
                // throws.
                Win32Notifications.RegistryKeyChanged(inKeyName);
            }
            finally
            {
                if (regKeyHandle != 0)
                    RegCloseKey(regKeyHandle);
            }
        }

        /// <summary>
        /// Same flow as the string SetRegKey, but stores the value as a 4-byte REG_DWORD taken from
        /// an unmanaged buffer.
        /// </summary>
        private static void SetRegKey(Win32RegHive inHive, string inKeyName, bool inCreateKey, Win32RegSAM in32or64key, string inPropertyName, uint inPropertyValue)
        {
            uint regKeyHandle = 0;

            try
            {
                int intReturn;
                uint disposition = 0;
                int sam = READ_CONTROL | KEY_SET_VALUE | (int)in32or64key;

                if (inCreateKey)
                {
                    sam |= KEY_CREATE_SUB_KEY;

                    intReturn = RegCreateKeyEx(inHive.Id, inKeyName, 0, string.Empty, 0, sam, UIntPtr.Zero, out regKeyHandle, out disposition);
                }
                else
                {
                    intReturn = RegOpenKeyEx(inHive.Id, inKeyName, 0, sam, out regKeyHandle);
                }

                if (intReturn != Win32ErrorCode.SUCCESS)
                    throw new Exception("Unable to open/create registry key " + inKeyName + " for writing. " + Win32Error.GetLastMessage(intReturn));

                if (intReturn == Win32ErrorCode.SUCCESS)
                {
                    // Marshal.SizeOf(Int32) is 4, the size of a DWORD.
                    int iValueSize = Marshal.SizeOf(typeof(Int32));
                    IntPtr iPtrValue = Marshal.AllocHGlobal(iValueSize);
                    // The cast to int keeps the bit pattern, so uint 4294967295 is written as -1
                    // and stored as 0xFFFFFFFF.
                    Marshal.WriteInt32(iPtrValue, (int)inPropertyValue);

                    intReturn = RegSetValueEx(regKeyHandle, inPropertyName, 0, REG_VALUE_TYPE.REG_DWORD, iPtrValue, iValueSize);
                    // Freed before the result is checked, so the buffer is released even when the
                    // exception below is thrown.
                    Marshal.FreeHGlobal(iPtrValue);

                    if (intReturn != Win32ErrorCode.SUCCESS)
                        throw new Exception("Unable to write value " + inPropertyName + " to registry key " + inKeyName + ". " + Win32Error.GetLastMessage(intReturn));
                }

                Win32Notifications.RegistryKeyChanged(inKeyName);
            }
            finally
            {
                if (regKeyHandle != 0)
                    RegCloseKey(regKeyHandle);
            }
        }

        public static void DelRegKey32(Win32RegHive inHive, string parentKeyName, string keyName)
        {
            DelRegKey(inHive, parentKeyName, Win32RegSAM.WOW64_32Key, keyName);
        }

        public static void DelRegKey64(Win32RegHive inHive, string parentKeyName, string keyName)
        {
            DelRegKey(inHive, parentKeyName, Win32RegSAM.WOW64_64Key, keyName);
        }

        /// <summary>
        /// Deletes the sub-key keyName under parentKeyName in the chosen view. A missing parent or
        /// sub-key ends quietly; any other open or delete error throws.
        /// </summary>
        private static void DelRegKey(Win32RegHive inHive, string parentKeyName, Win32RegSAM in32or64key, string keyName)
        {
            uint hKey = 0;

            try
            {
                int intReturn;
                // DELETE_ACCESS is requested on the parent handle that RegDeleteKeyEx works
                // through.
                int sam = DELETE_ACCESS | READ_CONTROL | KEY_SET_VALUE | (int)in32or64key;

                intReturn = RegOpenKeyEx(inHive.Id, parentKeyName, 0, sam, out hKey);

                switch (intReturn)
                {
                    case Win32ErrorCode.ERROR_FILE_NOT_FOUND:
                        {       // File not found, no need to delete key, quit now.
                            return;
                        }
                    case Win32ErrorCode.SUCCESS:
                        {
                            if (intReturn == Win32ErrorCode.SUCCESS)
                            {
                                // RegDeleteKeyEx removes only a key with no sub-keys of its own.
                                intReturn = RegDeleteKeyEx(hKey, keyName, (int)in32or64key, 0);
                                switch (intReturn)
                                {
                                    // A sub-key that is already gone counts as deleted.
                                    case Win32ErrorCode.SUCCESS:
                                    case Win32ErrorCode.ERROR_FILE_NOT_FOUND:
                                        {
                                            break;
                                        }
                                    // Also ignored, so an unreachable sub-key path doesn't stop
                                    // the caller.
                                    case Win32ErrorCode.ERROR_PATH_NOT_FOUND:
                                        {       // Just ignore this error
                                            break;
                                        }
                                    default:
                                        {
                                            throw new Exception("Unable to delete key " + parentKeyName + "\\" + keyName + ". " + Win32Error.GetLastMessage(intReturn));
                                        }
                                }
                            }

                            // Both the parent and the sub-key name are reported, even when the
                            // sub-key was already missing.
                            Win32Notifications.RegistryKeyChanged(parentKeyName);
                            Win32Notifications.RegistryKeyChanged(keyName);

                            break;
                        }
                    // A missing parent path returns before any notification is sent.
                    case Win32ErrorCode.ERROR_PATH_NOT_FOUND:
                        {       // Just ignore this error
                            return;
                        }
                    default:
                        {
                            throw new Exception("Unable to open registry key " + parentKeyName + " for sub-key deletetion. " + Win32Error.GetLastMessage(intReturn));
                        }
                }
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        }

        public static void DelRegValue32(Win32RegHive inHive, string parentKeyName, string valueName)
        {
            DelRegValue(inHive, parentKeyName, Win32RegSAM.WOW64_32Key, valueName);
        }

        public static void DelRegValue64(Win32RegHive inHive, string parentKeyName, string valueName)
        {
            DelRegValue(inHive, parentKeyName, Win32RegSAM.WOW64_64Key, valueName);
        }

        /// <summary>
        /// Deletes one named value from parentKeyName. Like DelRegKey, a missing key or value is
        /// ignored and only the parent key is reported as changed.
        /// </summary>
        private static void DelRegValue(Win32RegHive inHive, string parentKeyName, Win32RegSAM in32or64key, string valueName)
        {
            uint hKey = 0;

            try
            {
                int intReturn;
                int sam = READ_CONTROL | KEY_SET_VALUE | (int)in32or64key;

                intReturn = RegOpenKeyEx(inHive.Id, parentKeyName, 0, sam, out hKey);

                switch (intReturn)
                {
                    // ERROR_FILE_NOT_FOUND here means the parent key itself is missing, so there
                    // is no value to remove.
                    case Win32ErrorCode.ERROR_FILE_NOT_FOUND:
                        {       // File not found, no need to delete key, quit now.
                            return;
                        }
                    case Win32ErrorCode.SUCCESS:
                        {
                            if (intReturn == Win32ErrorCode.SUCCESS)
                            {
                                // Needs only KEY_SET_VALUE on the handle, so this mask has no
                                // DELETE_ACCESS, unlike DelRegKey.
                                intReturn = RegDeleteValue(hKey, valueName);
                                switch (intReturn)
                                {
                                    case Win32ErrorCode.SUCCESS:
                                    case Win32ErrorCode.ERROR_FILE_NOT_FOUND:
                                        {
                                            break;
                                        }
                                    case Win32ErrorCode.ERROR_PATH_NOT_FOUND:
                                        {       // Just ignore this error
                                            break;
                                        }
                                    default:
                                        {
                                            throw new Exception("Unable to delete key value \"" + valueName + "\" from key " + parentKeyName + ". " + Win32Error.GetLastMessage(intReturn));
                                        }
                                }
                            }

                            // Sent whether the value was removed or was already absent.
                            Win32Notifications.RegistryKeyChanged(parentKeyName);

                            break;
                        }
                    case Win32ErrorCode.ERROR_PATH_NOT_FOUND:
                        {       // Just ignore this error
                            return;
                        }
                    default:
                        {
                            throw new Exception("Unable to open registry key " + parentKeyName + " for sub-key deletetion. " + Win32Error.GetLastMessage(intReturn));
                        }
                }
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        }

    }
}
