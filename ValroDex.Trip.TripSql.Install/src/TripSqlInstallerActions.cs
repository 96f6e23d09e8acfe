/*
 * Custom installer actions, run by the .NET installer framework, for a database product that ships
 * an ODBC driver and an ADO.NET provider. Install first saves the existing RELEASECODE registry
 * value into the saved state and then writes the new one. It then prepends the install bin folder
 * to the system PATH, runs the bundled ODBC registration tools, adds a services-file entry and
 * registers the ADO.NET provider. Rollback writes the saved RELEASECODE values back, and Uninstall
 * removes the registry keys, ODBC driver, PATH entry and provider registration. Install,
 * Uninstall, Rollback and OnBeforeUninstall call LoadParameters first, because the tool launcher,
 * PATH and log file names all build on the installdir field it sets.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace ValroDex.Trip.TripSql.Install
{

    // -------------------------------------------------------------------------
    //  Windows dynamic link library imports and constants
    // -------------------------------------------------------------------------
    //
    internal class Win32RegHive
    {
        /// <summary>
        /// The three values are the predefined Win32 handles for HKEY_CLASSES_ROOT,
        /// HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER, held as UIntPtr so they can be passed where
        /// the registry API expects a handle-sized value.
        /// </summary>
        public static Win32RegHive ClassesRoot   = new Win32RegHive( 0x80000000 );
        public static Win32RegHive LocalMachine  = new Win32RegHive( 0x80000002 );
        public static Win32RegHive CurrentUser   = new Win32RegHive( 0x80000001 );
        private UIntPtr m_id;
        /// <summary>
        /// Stores the hive id widened to a pointer-sized unsigned value, so one type serves both
        /// 32- and 64-bit processes.
        /// </summary>
        internal Win32RegHive( uint hiveid ) { m_id = new UIntPtr(hiveid); }
        internal UIntPtr Id
        {
            get { return m_id; }
        }
    }
    //
    internal class Win32Error
    {
        /// <summary>
        /// Bit flags for FormatMessage; GetLastMessage combines the ALLOCATE_BUFFER, FROM_SYSTEM
        /// and IGNORE_INSERTS flags.
        /// </summary>
        private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        private const uint FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;
        private const uint FORMAT_MESSAGE_FROM_SYSTEM     = 0x00001000;
        private const uint FORMAT_MESSAGE_ARGUMENT_ARRAY  = 0x00002000;
        private const uint FORMAT_MESSAGE_FROM_HMODULE    = 0x00000800;
        private const uint FORMAT_MESSAGE_FROM_STRING     = 0x00000400;
        //
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern uint FormatMessage(
            uint    dwFlags,           // Source and processing options.
            IntPtr  lpSource,          // Pointer to  message source.
            uint    dwMessageId,       // Requested message identifier.
            uint    dwLanguageId,      // Language identifier for requested message.
            ref IntPtr lpBuffer,        // Pointer to message buffer.
            uint    nSize,             // Maximum size of message buffer.
            IntPtr  pArguments);       // Address of array of message inserts.
        //
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr LocalFree(
            IntPtr hMem);              // Handle to local memory object.
        //
        public static string GetLastMessage()
        {
            // Must run right after the failing P/Invoke call declared with SetLastError=true,
            // because a later interop call may overwrite the stored error code.
            int win32Error = Marshal.GetLastWin32Error();
            return GetLastMessage(win32Error);
        }
        public static string GetLastMessage(int nLastError)
        {
            // With ALLOCATE_BUFFER, FormatMessage allocates the text buffer itself and writes its
            // address into pBuffer, which is why it is passed by ref and later released with
            // LocalFree. IGNORE_INSERTS keeps placeholders such as %1 literal because no arguments
            // are supplied, and language id 0 lets the system choose the language.
            IntPtr pBuffer = IntPtr.Zero;
            uint length = FormatMessage(
                (FORMAT_MESSAGE_ALLOCATE_BUFFER |
                 FORMAT_MESSAGE_FROM_SYSTEM     |
                 FORMAT_MESSAGE_IGNORE_INSERTS),
                IntPtr.Zero,                    // lpSource
                (uint)nLastError,               // dwMessageId
                0,                              // dwLanguageId
                ref pBuffer,                    // lpBuffer
                0,                              // nSize
                IntPtr.Zero );                  // pArguments
            //
            if (length == 0)
            {
                // A length of 0 means no text exists for the code or the call failed; callers then
                // get null rather than an empty string.
                return null;
            }
            else
            {
                // The import declares no CharSet, so the ANSI variant of FormatMessage is called
                // and the buffer must be read as an ANSI string to match.
                string msg = Marshal.PtrToStringAnsi(pBuffer);
                //
                pBuffer = LocalFree(pBuffer);
                //
                return msg;
            }
        }
    }
    //
    internal class Win32Notifications
    {
        /// <summary>
        /// Mirrors the Win32 SMTO_* flags for SendMessageTimeout; the methods below pass only
        /// SMTO_ABORTIFHUNG.
        /// </summary>
        internal enum SendMessageTimeoutFlags
        {
            SMTO_NORMAL             = 0x0000,
            SMTO_BLOCK              = 0x0001,
            SMTO_ABORTIFHUNG        = 0x0002,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x0008,
            SMTO_ERRORONEXIT        = 0x0020
        }
        
        /// <summary>
        /// Sending to HWND_BROADCAST reaches every top-level window, and WM_SETTINGCHANGE with a
        /// section name as the text tells them which part of the settings to reload.
        /// </summary>
        const uint HWND_BROADCAST = 0xffff;
        const Int32 WM_SETTINGCHANGE = 0x001A;
        //
        [DllImport("user32.dll", EntryPoint="SendMessageTimeout", SetLastError=true, CharSet=CharSet.Auto)]
        internal static extern uint SendMessageTimeoutText(
            uint hWnd, Int32 Msg, int wParam, string text,
            SendMessageTimeoutFlags flags, uint uTimeout,
            out IntPtr result);
	    //
	    public static void EnvironmentChanged()
	    {
            // Broadcasting "Environment" asks running programs to reread environment variables
            // from the registry. ABORTIFHUNG skips windows that are hung, and each window gets up
            // to 5000 ms, so the call can block for a while. The return value and result are not
            // used.
            IntPtr dwRet;
		    SendMessageTimeoutText(HWND_BROADCAST, WM_SETTINGCHANGE, 0, "Environment",
                SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, out dwRet);
	    }
        //
	    public static void RegistryKeyChanged( string keyname )
	    {
            IntPtr dwRet;
            string text;
            // Only the last path segment is sent as the section name: for "SOFTWARE\A\B"
            // LastIndexOf gives 10 and Substring(11) yields "B". With no backslash (-1), or one
            // only at position 0, the whole name is sent unchanged.
            int indx = keyname.LastIndexOf('\\');
            if (indx > 0)
            {
                text = keyname.Substring(indx+1);
            }
            else
            {
                text = keyname;
            }
		    SendMessageTimeoutText(HWND_BROADCAST, WM_SETTINGCHANGE, 0, text,
                SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, out dwRet);
	    }
    }
    //
    // -------------------------------------------------------------------------
    // -------------------------------------------------------------------------
    //

    [RunInstaller(true)]
    public class TripSqlInstallerActions : Installer
    {
        /// <summary>
        /// Target folder, always ending in a backslash once LoadParameters has run; null before
        /// that. RunTool, the PATH calls and the log file names all concatenate onto it.
        /// </summary>
        private string installdir = null;
        /// <summary>
        /// Container created by InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Parameterless constructor, used when the framework creates the class marked with
        /// RunInstaller(true).
        /// </summary>
        public TripSqlInstallerActions()
        {
            InitializeComponent();
        }

        public TripSqlInstallerActions(System.ComponentModel.IContainer container)
        {
            // Adding itself to the container makes the container responsible for disposing this
            // component.
            container.Add(this);
            InitializeComponent();
        }

        private bool IsAdministrator()
        {
            // Checks the token of the current process. Under User Account Control an unelevated
            // administrator token is not in the Administrators role, so non-elevated runs fail
            // this check too.
            WindowsIdentity groupIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(groupIdentity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private int GetInstalledVersion()
        { 
            // Looks for RELEASECODE under the current vendor key and then under two older vendor
            // keys, each in the 32-bit and then the 64-bit registry view, and stops at the first
            // hit. With no value the result is 0. A numeric string is returned as parsed, so "12"
            // gives 12, while text that is not an int, such as "x1", gives 1, so the release still
            // counts as installed. A stored "0" gives 0 and so counts as not installed.
            int tmpTRIPsqlVersion = 0;
            string trip_key = null;
            string trip_subkey = @"SOFTWARE\draroDor Services\TRIPsql";
            string trip_key_name = "RELEASECODE";

            trip_key = Win32Registry.GetRegKey32( Win32RegHive.LocalMachine, trip_subkey, trip_key_name );
            if (trip_key == null)
            {
                trip_key = Win32Registry.GetRegKey64( Win32RegHive.LocalMachine, trip_subkey, trip_key_name );
            }
            if (trip_key == null)
            {
                trip_key = Win32Registry.GetRegKey32( Win32RegHive.LocalMachine, @"SOFTWARE\Bramezo\TRIPsql", trip_key_name );
            }
            if (trip_key == null)
            {
                trip_key = Win32Registry.GetRegKey64( Win32RegHive.LocalMachine, @"SOFTWARE\Bramezo\TRIPsql", trip_key_name );
            }
            if (trip_key == null)
            {
                trip_key = Win32Registry.GetRegKey32( Win32RegHive.LocalMachine, @"SOFTWARE\TelraNo\TRIPsql", trip_key_name );
            }
            if (trip_key == null)
            {
                trip_key = Win32Registry.GetRegKey64( Win32RegHive.LocalMachine, @"SOFTWARE\TelraNo\TRIPsql", trip_key_name );
            }
            
            if (trip_key == null)
            {
                return 0;
            }

            if (!int.TryParse(trip_key, out tmpTRIPsqlVersion))
            {
                tmpTRIPsqlVersion = 1;
            }
            return tmpTRIPsqlVersion;
        }

        private void CopyFile(string sourcefile, string destfile)
        {
            System.IO.FileInfo sourceinfo = new System.IO.FileInfo(sourcefile);
            // A missing source is logged as a warning and skipped instead of throwing. Errors
            // raised by File.Copy itself still propagate, and the true argument overwrites an
            // existing destination.
            if (! sourceinfo.Exists)
            {
                ErrorLog.AddWarning(string.Format("Unable to copy {0} to {1} - source file does not exist.", sourcefile, destfile));
                return;
            }
            System.IO.File.Copy(sourcefile, destfile, true);
        }

        /// <summary>
        /// Runs installdir + "bin\" + toolname + ".exe" with no window; for example, "C:\App\" and
        /// "InstallOdbc32" give "C:\App\bin\InstallOdbc32.exe". It returns the tool's exit code,
        /// and if the executable is missing, Process.Start throws to the caller.
        /// </summary>
        private int RunTool(string toolname, bool _64bit, string args)
        {
            System.Diagnostics.ProcessStartInfo procinfo;
            if ((args == null) || (args.Length == 0))
                procinfo = new System.Diagnostics.ProcessStartInfo( installdir+@"bin\"+toolname+@".exe" );
            else
                procinfo = new System.Diagnostics.ProcessStartInfo( installdir+@"bin\"+toolname+@".exe", args);
            // UseShellExecute=false is required both to redirect standard output and to pass the
            // modified EnvironmentVariables to the child.
            procinfo.CreateNoWindow = true;
            procinfo.UseShellExecute = false;
            procinfo.WorkingDirectory = installdir+@"bin";
            // The child's PATH is the bin folder followed by this process's PATH, for example
            // "C:\App\bin;C:\Windows\system32", so DLLs shipped beside the tools are found first.
            string path = installdir+@"bin";
            System.Collections.IDictionary env = Environment.GetEnvironmentVariables(System.EnvironmentVariableTarget.Process);
            if (env.Contains("PATH"))
            {
                path = path + @";" + env["PATH"];
            }
            // EnvironmentVariables is pre-filled from the current process, so PATH normally exists
            // and is replaced. Add is used only when PATH is absent, because Add on an existing
            // key throws.
            if (procinfo.EnvironmentVariables.ContainsKey("PATH"))
            {
                procinfo.EnvironmentVariables["PATH"] = path;
            }
            else
            {
                procinfo.EnvironmentVariables.Add("PATH", path);
            }
            procinfo.RedirectStandardOutput = true;
            //
            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(procinfo);
            // All output is read before WaitForExit. Waiting first could deadlock once the tool
            // fills the redirect pipe and blocks on writing.
            string procstdout = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            if ((procstdout != null) && (procstdout.Length > 0))
            {
                // Tool output goes to the installer log as information whatever the exit code.
                ErrorLog.AddInfo(procstdout);
            }
            int exitcode = proc.ExitCode;
            proc.Close();

            return exitcode;
        }

        /// <summary>
        /// The 64-bit registration tool runs only on a 64-bit OS, and the 32-bit tool always runs.
        /// Exit codes are not checked, and exceptions such as a missing tool propagate to Install's
        /// catch block.
        /// </summary>
        private void InstallOdbc()
        {
            // Register the ODBC driver for 64 and/or 32-bit Windows
            // (all formats of installation !!!)
            if (Win32OSInfo.Is64BitOperatingSystem())
            {
                RunTool("InstallOdbc64", true, "-q install");
            }

            RunTool("InstallOdbc32", false, "-q install");
       }

        /// <summary>
        /// Unlike InstallOdbc, failures are caught and logged as errors so the remaining uninstall
        /// steps still run. If the 64-bit tool throws, the 32-bit tool is not run.
        /// </summary>
        private void UninstallOdbc()
        {
            // Unregister the ODBC driver for 64 and/or 32-bit Windows
            // (Only when the product is totally removed!!!)
            try
            {
                if (Win32OSInfo.Is64BitOperatingSystem())
                {
                    RunTool("InstallOdbc64", true, "-q uninstall");
                }

                RunTool("InstallOdbc32", false, "-q uninstall");
            }
            catch (Exception x)
            {
                ErrorLog.AddError("Unable to unregister TRIP ODBC driver.", x);
            }
        }

        /// <summary>
        /// TARGETDIR must be among the installer context parameters, otherwise the calling action
        /// stops with an exception. A missing trailing backslash is appended, so "C:\App" becomes
        /// "C:\App\" and later concatenations such as "bin" form valid paths.
        /// </summary>
        private void LoadParameters( bool installing )
        {
            if (!Context.Parameters.ContainsKey("TARGETDIR"))
            {
                throw new Exception("TARGETDIR parameter is missing.");
            }
            installdir = Context.Parameters["TARGETDIR"];
            // Add trailing backslash if missing
            if (!installdir.EndsWith(@"\"))
            {
                installdir = installdir + @"\";
            }
        }

        /// <summary>
        /// An entry that already has a non-empty value is overwritten with the new value. Otherwise
        /// the value is added, either as the comment line "#name=value" or as a real entry, but
        /// only if no comment for "#"+name exists. An existing comment leaves the file unchanged,
        /// so repeated runs add no duplicates.
        /// </summary>
        private void SetRcsNonPrivileged(TripRcs rcs, string name, string value, bool asComment)
        {
            // Always update entries already in RCS file
            if (rcs.ReadNonPrivilegedEntry(name).Length > 0)
            {
                // Set new value
                rcs.WriteNonPrivilegedEntry(name, value);
                return;
            }

            // Skip any comments already in the file (no matter whether active comments or not)
            if (! rcs.HasNonPrivilegedComment( "#"+name, false ))
            {
                // Set default value
                if (asComment)
                {
                    rcs.WriteNonPrivilegedComment("#" + name + "=" + value);
                }
                else
                {
                    rcs.WriteNonPrivilegedEntry(name, value);
                }
            }
        }
        
        /// <summary>
        /// Rejects non-elevated users before any uninstall work starts, and checks that TARGETDIR
        /// is present at this stage.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            if (!IsAdministrator())
            {
                throw new System.Exception("Uninstallation of TRIPsql requires administrator privileges.");
            }
            LoadParameters(false);
            base.OnBeforeUninstall(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            ErrorLog.AddInfo("Starting uninstallation actions");
            
            if (!IsAdministrator())
            {
                throw new System.Exception("Uninstallation of TRIPsql requires administrator privileges.");
            }
            
            // base.Uninstall below raises OnBeforeUninstall again, so the admin check and
            // parameter loading run twice on this path; installdir is needed here before that
            // call.
            LoadParameters(false);
            // Runs OnBeforeUninstall and any child installers before the product-specific cleanup
            // below.
            base.Uninstall(savedState);

            // Remove the official product registry key
            if (Win32OSInfo.Is64BitOperatingSystem())
            {
                // 32-bit program file area
                try
                {
                    // On a 64-bit OS the key exists separately in the 32-bit and 64-bit registry
                    // views, so each view is deleted through its own call. A failure in one is
                    // logged as a warning and does not stop the other.
                    Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services", "TRIPsql");
                    ErrorLog.AddInfo(@"Deleted 32-bit registry key HKLM\SOFTWARE\draroDor Services\TRIPsql");
                }
                catch (Exception x)
                {
                    ErrorLog.AddWarning(@"Unable to delete 32-bit registry key SOFTWARE\draroDor Services\TRIPsql", x);
                }
                // 64-bit program file area
                try
                {
                    Win32Registry.DelRegKey64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services", "TRIPsql");
                    ErrorLog.AddInfo(@"Deleted 64-bit registry key HKLM\SOFTWARE\draroDor Services\TRIPsql");
                }
                catch (Exception x)
                {
                    ErrorLog.AddWarning(@"Unable to delete 64-bit registry key SOFTWARE\draroDor Services\TRIPsql", x);
                }
            }
            else
            {
                // 32-bit program file area
                try
                {
                    // DeleteSubKey throws when the key is missing or still has subkeys. Either
                    // case is logged as a warning, and uninstallation continues.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\draroDor Services\TRIPsql");
                    ErrorLog.AddInfo(@"Deleted registry key HKLM\SOFTWARE\draroDor Services\TRIPsql");
                }
                catch (Exception x)
                {
                    ErrorLog.AddWarning(@"Unable to delete registry key SOFTWARE\draroDor Services\TRIPsql", x);
                }
            }
            // Delete obsolete 32-bit TelraNo keys if empty
            try
            {
                // The older vendor parent key is deleted only when it has no subkeys left (null or
                // empty list), so any remaining subkeys survive. Exceptions here are swallowed
                // without logging.
                string[] sks = Win32Registry.GetRegSubKeys32(Win32RegHive.LocalMachine, @"SOFTWARE\TelraNo");
                if (sks == null || sks.Length == 0)
                {
                    Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, "SOFTWARE", "TelraNo");
                    ErrorLog.AddInfo(@"Deleted 32-bit registry key HKLM\SOFTWARE\TelraNo");
                }
            }
            catch (Exception)
            {
                // Not all errors are warnings... (e.g. wrong key path, should be none)
            }
            // Delete obsolete 64-bit TelraNo keys if empty
            if (Win32OSInfo.Is64BitOperatingSystem())
            {
                // Same check in the 64-bit registry view, which exists only on a 64-bit OS.
                try
                {
                    string[] sks = Win32Registry.GetRegSubKeys64(Win32RegHive.LocalMachine, @"SOFTWARE\TelraNo");
                    if (sks == null || sks.Length == 0)
                    {
                        Win32Registry.DelRegKey64(Win32RegHive.LocalMachine, "SOFTWARE", "TelraNo");
                        ErrorLog.AddInfo(@"Deleted 64-bit registry key HKLM\SOFTWARE\TelraNo");
                    }
                }
                catch (Exception)
                {
                    // Not all errors are warnings... (e.g. wrong key path, should be none)
                }
            }

            // Uninstall the ODBC driver components
            UninstallOdbc();
            
            //
            Path.SystemPath.Remove(installdir + @"bin");
            // Uses the same installdir + "bin" string that Install added, so the PATH entries
            // match.
            Path.SystemPath.Save();

            // Unregister the ADO.NET provider
            AdoHelper.RemoveFromMachineConfig();
            // Reverses both ADO.NET registration steps that Install performs.
            AdoHelper.RemoveFromAssemblyFolders();
            
            //
            ErrorLog.AddInfo("UNINSTALL COMPLETE");
            // The log goes into the install folder and is named after the local time as
            // uninstall_yyyyMMdd-HHmmss.log. HH gives a 24-hour clock, so the names sort in time
            // order.
            ErrorLog.WriteFile( string.Format(@"{0}uninstall_{1}.log", installdir, DateTime.Now.ToString(@"yyyyMMdd-HHmmss")) );

            // Only show logfile if warnings or errors had occurred
            if (ErrorLog.HasWarningsOrErrors)
            {
                ErrorLog.Show(true);
            }
        }

        /// <summary>
        /// Writes back the RELEASECODE values that Install recorded in savedState. The warning and
        /// error count is taken before the checkpoint, so the log is shown only when the rollback
        /// itself adds warnings or errors. Failures inside the restore block are logged, not
        /// rethrown.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            UInt32 releasecode;
            string relcode_string = null;

            LoadParameters(false);
            base.Rollback(savedState);
            
            // Analyze installation log file and store only (and all) if warnings or errors had occurred
            int originalWE = ErrorLog.WarningAndErrorCount;
            ErrorLog.SetCheckpoint();

            ErrorLog.AddInfo("Starting rollback due to installation failure");

            try
            {
                // The keys checked here, RELEASECODE_32 and RELEASECODE_64 or plain RELEASECODE,
                // match the branch Install took on the same OS.
                if (Win32OSInfo.Is64BitOperatingSystem())
                {
                    // Restore TRIPsql registry values
                    if (savedState.Contains("RELEASECODE_32"))
                    {
                        // An empty saved string means Install found no value, so the value Install
                        // wrote is deleted. Text that parses as UInt32, such as "305", is written
                        // back as a number, and any other text as a string, matching the type it
                        // had before.
                        relcode_string = savedState["RELEASECODE_32"].ToString();
                        if (relcode_string.Length == 0)
                        {
                            Win32Registry.DelRegValue32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", "RELEASECODE");
                        }
                        else if (UInt32.TryParse(relcode_string, out releasecode))
                        {
                            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", releasecode);
                        }
                        else
                        {
                            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", relcode_string);
                        }
                        ErrorLog.AddInfo("Restored 32-bit registry key values");
                    }
                    // The 64-bit view is restored by the same three-way rule.
                    if (savedState.Contains("RELEASECODE_64"))
                    {
                        relcode_string = savedState["RELEASECODE_64"].ToString();
                        if (relcode_string.Length == 0)
                        {
                            Win32Registry.DelRegValue64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", "RELEASECODE");
                        }
                        else if (UInt32.TryParse(relcode_string, out releasecode))
                        {
                            Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", releasecode);
                        }
                        else
                        {
                            Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", relcode_string);
                        }
                        ErrorLog.AddInfo("Restored 64-bit registry key values");
                    }
                }
                else
                {
                    // Manually set the TRIPsql registry value
                    if (savedState.Contains("RELEASECODE"))
                    {
                        // Get current value of RELEASECODE from registry
                        relcode_string = null;
                        // Unlike the 64-bit branch, the saved value is written back only when a
                        // non-empty RELEASECODE currently exists. If reading fails or the value is
                        // absent, nothing is changed.
                        Microsoft.Win32.RegistryKey rkItem = null;
                        try
                        {
                            rkItem = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\draroDor Services\TRIPsql");
                            if (rkItem != null)
                            {
                                relcode_string = rkItem.GetValue("RELEASECODE", "").ToString();
                            }
                        }
                        catch (Exception)
                        {
                            relcode_string = null;
                        }
                        finally
                        {
                            if (rkItem != null)
                            {
                                rkItem.Close();
                            }
                        }
                        
                        if ((relcode_string != null) && (relcode_string.Length > 0))
                        {
                            // Write the saved value back...
                            relcode_string = savedState["RELEASECODE"].ToString();
                            // CreateSubKey opens or creates the key with write access, which
                            // OpenSubKey above did not request.
                            Microsoft.Win32.RegistryKey rkTrip = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\draroDor Services\TRIPsql");
                            // Accommodate for either releasecode type (string or 'uint'), or none before
                            if (relcode_string.Length == 0)
                            {
                                // The false argument keeps DeleteValue from throwing when the
                                // value is already gone.
                                rkTrip.DeleteValue("RELEASECODE", false);
                            }
                            else if (UInt32.TryParse(relcode_string, out releasecode))
                            {
                                // Stored as DWord, the kind Install writes on this branch.
                                rkTrip.SetValue("RELEASECODE", releasecode, Microsoft.Win32.RegistryValueKind.DWord);
                            }
                            else
                            {
                                rkTrip.SetValue("RELEASECODE", relcode_string);
                            }
                            rkTrip.Close();
                            ErrorLog.AddInfo("Restored registry key values");
                        }
                    }
                }
                
                ErrorLog.AddInfo("ROLLBACK COMPLETED");
            }
            catch (Exception x)
            {
                // The error is logged and not rethrown, so the log file below is always written.
                ErrorLog.AddError( string.Format("ROLLBACK FAILED with exception + {0}: {1}", x.GetType().Name, x.Message), x );
            }
            // The failed-install_ prefix keeps this log apart from the normal install log.
            ErrorLog.WriteFile( string.Format(@"{0}failed-install_{1}.log", installdir, DateTime.Now.ToString(@"yyyyMMdd-HHmmss")) );
            // Only show if new warnings or errors had occurred
            if (originalWE < ErrorLog.WarningAndErrorCount)
            {
                ErrorLog.Show(false);
            }
        }

        /// <summary>
        /// Runs from within base.Install, before any registry change. Any earlier release found by
        /// GetInstalledVersion under any of the three vendor keys stops the installation until that
        /// release is removed.
        /// </summary>
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            if (!IsAdministrator())
            {
                throw new System.Configuration.Install.InstallException("Installation of TRIPsql requires administrator privileges.");
            }
            
            if (GetInstalledVersion() > 0)
            {
                throw new System.Configuration.Install.InstallException("You have an older TRIPsql installation on this machine.\r\n" +
                    "Please uinstall it before proceeding!");
            }
            
            base.OnBeforeInstall(savedState);
        }
        
        /// <summary>
        /// Adds "# name=value" as a comment only when the name has neither an entry nor a comment,
        /// so repeated runs add nothing.
        /// </summary>
        private void WriteCommentedNonPrivileged(TripRcs rcs, string logicalname, string value)
        {
            if (! rcs.HasNonPrivilegedEntry(logicalname) && ! rcs.HasNonPrivilegedComment(logicalname, false))
            {
                rcs.WriteNonPrivilegedComment( string.Format("# {0}={1}", logicalname, value) );
            }
        }
        
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Start install...
            ErrorLog.AddInfo("Starting installation actions");

            // The admin check sits outside the try block, so a non-elevated run throws without
            // writing an install log.
            if (!IsAdministrator())
            {
                throw new System.Exception("Installation of TRIPsql requires administrator privileges.");
            }
            
            try
            {
                // TRIP-specific installation conduct...

                LoadParameters(true);
                // base.Install raises OnBeforeInstall, so the administrator and earlier-release
                // checks run here, after installdir is set and inside the try block.
                base.Install(stateSaver);

                // Set TRIPsql version
                // ---------------------------------------------
                if (Win32OSInfo.Is64BitOperatingSystem())
                {
                    // 32-bit program file area
                    ErrorLog.AddInfo("Modifying 32 and 64-bit sections of registry");
                    // The current value in the 32-bit view is read before it is overwritten; a
                    // read failure is treated the same as an absent value.
                    string tmpRelcodeString = null;
                    try
                    {
                        tmpRelcodeString = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", "RELEASECODE");
                    }
                    catch (Exception)
                    {
                        tmpRelcodeString = null;
                    }
                    // Saved even when empty (none yet), so that a rollback removes the value written below
                    stateSaver.Add("RELEASECODE_32", (tmpRelcodeString != null) ? tmpRelcodeString : "");
                    // 64-bit program file area
                    tmpRelcodeString = null;
                    try
                    {
                        tmpRelcodeString = Win32Registry.GetRegKey64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", "RELEASECODE");
                    }
                    catch (Exception)
                    {
                        tmpRelcodeString = null;
                    }
                    // Saved even when empty (none yet), so that a rollback removes the value written below
                    stateSaver.Add("RELEASECODE_64", (tmpRelcodeString != null) ? tmpRelcodeString : "");
                    
                    // We need to mimic the behaviour of the Microsoft.NET Win32 API:
                    //    Microsoft.Win32.Registry.SetValue( keyname, keyvalue, System.Convert.ChangeType(VerInfo.RELEASECODE,UInt32) )
                    // i.e. use the exact (UInt32) datatype for the value, NOT the string!

                    // Update the registry keys
                    Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", VerInfo.RELEASECODE);
                    // Written to both views, so lookups through either the 32- or the 64-bit view,
                    // as in GetInstalledVersion, find it.
                    Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, @"SOFTWARE\draroDor Services\TRIPsql", true, "RELEASECODE", VerInfo.RELEASECODE);
                }
                else
                {
                    // 32-bit program file area
                    ErrorLog.AddInfo("Modifying sections of registry (32-bit only)");
                    string tmpRelcodeString = null;
                    Microsoft.Win32.RegistryKey regItem = null;
                    try
                    {
                        regItem = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\draroDor Services\TRIPsql");
                        if (regItem != null)
                        {
                            // GetValue with the default "" plus ToString turns a DWORD into
                            // decimal text, for example 305 into "305", and a missing value into
                            // "". Rollback treats "" as a request to delete.
                            tmpRelcodeString = regItem.GetValue("RELEASECODE", "").ToString();
                        }
                    }
                    catch (Exception)
                    {
                        tmpRelcodeString = null;
                    }
                    finally
                    {
                        if (regItem != null)
                        {
                            regItem.Close();
                        }
                    }
                    // Saved even when empty (none yet), so that a rollback removes the value written below
                    stateSaver.Add("RELEASECODE", (tmpRelcodeString != null) ? tmpRelcodeString : "");
                    
                    // Update the registry keys
                    Microsoft.Win32.RegistryKey rkTrip = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\draroDor Services\TRIPsql");
                    // DWord forces a 32-bit numeric value; SetValue throws if VerInfo.RELEASECODE
                    // cannot be stored as that kind.
                    rkTrip.SetValue("RELEASECODE", VerInfo.RELEASECODE, Microsoft.Win32.RegistryValueKind.DWord);
                    rkTrip.Close();
                }
                
                // Prepend the 'bin' subdirectory to the system PATH variable
                Path.SystemPath.Add(installdir + @"bin");
                Path.SystemPath.Save();

                // Install the ODBC driver components
                InstallOdbc();

                // Ensure TRIP service name is defined in the service database file
                ServicesFile.Add("pctdbs", 23457, "tcp", "TRIP client access");

                // Register the ADO.NET provider
                AdoHelper.AddToMachineConfig();
                // Registers the bin folder; Uninstall later reverses this with
                // RemoveFromAssemblyFolders.
                AdoHelper.AddToAssemblyFolders(installdir + "bin");

                // Done installing...
                ErrorLog.AddInfo("INSTALLATION COMPLETED");
                ErrorLog.WriteFile( string.Format(@"{0}install_{1}.log", installdir, DateTime.Now.ToString(@"yyyyMMdd-HHmmss")) );

                // Only show logfile if warnings or errors had occurred
                if (ErrorLog.HasWarningsOrErrors)
                {
                    ErrorLog.Show(true);
                }
            }
            catch (Exception x)
            {
                // Any failure after the admin check, including one raised by OnBeforeInstall, is
                // logged as fatal, written to the log and shown, then rethrown so the framework
                // aborts and calls Rollback.
                ErrorLog.AddFatal("INSTALLATION FAILED", x);
                ErrorLog.WriteFile( string.Format(@"{0}install_{1}.log", installdir, DateTime.Now.ToString(@"yyyyMMdd-HHmmss")) );
                ErrorLog.Show(false);
                throw x;
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Reqired handling.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container; both constructors call this.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion              
    }
}
