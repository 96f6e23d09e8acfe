/*
 * Tests the installer by running its host under mono against a throwaway folder tree, then reading
 * back the files the host uses as the registry, the system Path, the services file and
 * machine.config. Scratch builds that tree in its constructor. Host starts the process with
 * environment variables that point the Windows folders and both registries into the tree. Key,
 * SystemPath and Log read the results, and Dispose deletes the whole tree. Each test makes its own
 * Scratch in a using block, so tests share no files; together they cover install, uninstall, a
 * failing install, a repeated install and an install over existing entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ValroDex.Trip.Tests
{
    /// <summary>
    /// A scratch machine for the installer: TARGETDIR, Windows folders and both
    /// registries in a temporary folder, the installer run through its host.
    /// </summary>
    public sealed class Scratch : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives every instance its own folder
        /// under the temp path, so tests running at the same time never touch each other's files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "tripsql-" + Guid.NewGuid().ToString("N"));
        public string Target { get { return Path.Combine(Dir, "target"); } }
        public string MachineConfig { get { return Path.Combine(Dir, "Windows/Microsoft.NET/Framework/v2.0.50727/CONFIG/machine.config"); } }
        public string Services { get { return Path.Combine(Dir, "Windows/System32/drivers/etc/services"); } }
        /// <summary>
        /// The system Path value lives under the mono-registry folder, not the registry folder that
        /// Key reads. SystemPath reads this file, and InstallAddsNoSecondPathOrServicesEntry writes
        /// it before installing.
        /// </summary>
        public string PathValues { get { return Path.Combine(Dir, "mono-registry/LocalMachine/system/currentcontrolset/control/session manager/environment/values.xml"); } }

        /// <summary>
        /// Creates target/bin and the folders for machine.config and services, but not the services
        /// file itself. When withOdbcTools is true, the same script from the test output folder is
        /// copied under both tool names. FailedInstallIsRolledBackAndLogged passes false and
        /// expects the install to fail.
        /// </summary>
        public Scratch(bool withOdbcTools = true)
        {
            Directory.CreateDirectory(Path.Combine(Target, "bin"));
            Directory.CreateDirectory(Path.GetDirectoryName(MachineConfig));
            Directory.CreateDirectory(Path.GetDirectoryName(Services));
            // The test looks for the provider's add element inside this file, so it starts with
            // nothing but an empty configuration root.
            File.WriteAllText(MachineConfig, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n</configuration>\n");
            if (withOdbcTools)
            {
                foreach (string tool in new[] { "InstallOdbc32.exe", "InstallOdbc64.exe" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallOdbc.sh"), Path.Combine(Target, "bin", tool));
            }
        }

        /// <summary>Runs the installer's host; returns its exit code, with what it wrote to stderr.</summary>
        public int Host(out string stderr, params string[] args)
        {
            // Each argument is wrapped in double quotes, and TARGETDIR and the installer assembly
            // are appended after them. For example, Host("/u") runs: InstallHost.exe "/u"
            // /TARGETDIR=<Dir>/target ValroDex.Trip.TripSql.Install.dll.
            ProcessStartInfo info = new ProcessStartInfo("mono", "InstallHost.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")) + " /TARGETDIR=" + Target + " ValroDex.Trip.TripSql.Install.dll");
            // InstallHost.exe and the installer dll are named without a path, so they are resolved
            // from the test output folder.
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Redirecting the child's streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables.Remove("DISPLAY");
            // MONO_IOMAP=all makes Mono match file names without regard to case and accept
            // backslashes. This is why a path like Target + @"\bin" can be written and compared.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["WinDir"] = Path.Combine(Dir, "Windows");
            info.EnvironmentVariables["SystemRoot"] = Path.Combine(Dir, "Windows");
            // Mono keeps its managed registry under this folder; the system Path value ends up in
            // PathValues.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "mono-registry");
            // Key reads registry values back from this same Dir/registry folder.
            info.EnvironmentVariables["WIN32STUB_REGISTRY"] = Path.Combine(Dir, "registry");
            using (Process p = Process.Start(info))
            {
                // Standard output is drained in the background and discarded while stderr is read
                // to the end. Reading both keeps either pipe from filling up and stalling the
                // child.
                p.StandardOutput.ReadToEndAsync();
                stderr = p.StandardError.ReadToEnd();
                // Stderr has already been read to the end, so this wait only collects the exit
                // code.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// For tests that only need the exit code; stderr is read and thrown away.
        /// </summary>
        public int Host(params string[] args)
        {
            string stderr;
            return Host(out stderr, args);
        }

        /// <summary>The folder of a key of the Windows registry stand-in.</summary>
        public string Key(string view, string key)
        {
            // Backslashes in the key become folder separators. For example, Key("32", TripKey)
            // ends in registry/32/HKEY_LOCAL_MACHINE/SOFTWARE/…/TRIPsql. The tests read values as
            // files in that folder named "=" plus the value name, and the default value is the
            // file "=" alone.
            return Path.Combine(Dir, "registry", view, "HKEY_LOCAL_MACHINE", key.Replace('\\', '/'));
        }

        public string[] SystemPath()
        {
            // A missing values file yields an empty array, which is what
            // UninstallRemovesWhatInstallAdded expects.
            if (!File.Exists(PathValues))
                return new string[0];
            // First throws if no value is named Path, so a values file without that value fails
            // the calling test.
            XElement value = XDocument.Load(PathValues).Root.Elements("value").First(v => (string)v.Attribute("name") == "Path");
            // Empty entries are dropped, so "a;;b;" yields [a, b].
            return value.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string Log(string prefix)
        {
            // A pattern such as "install_*.log" does not match "failed-install_….log", because the
            // name must begin with the prefix. Single throws unless exactly one log matches.
            return File.ReadAllText(Directory.GetFiles(Target, prefix + "_*.log").Single());
        }

        /// <summary>
        /// Deletes recursively, which also removes the target folder and everything the installer
        /// wrote there.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }

    public class InstallerTests
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the tests check it in both the 32 and 64 views.
        /// </summary>
        const string TripKey = @"SOFTWARE\draroDor Services\TRIPsql";
        /// <summary>
        /// Attribute text that must no longer appear in machine.config after uninstall.
        /// </summary>
        const string Provider = "invariant=\"ValroDex.Trip.Ado.Sql\"";

        [Fact]
        public void InstallRegistersTheProduct()
        {
            using (Scratch s = new Scratch())
            {
                Assert.Equal(0, s.Host());

                foreach (string view in new[] { "32", "64" })
                {
                    // The value file is read as raw bytes: bytes 0 to 3 and bytes 4 to 7 are each
                    // checked as a 32-bit unsigned integer.
                    byte[] value = File.ReadAllBytes(Path.Combine(s.Key(view, TripKey), "=RELEASECODE"));
                    Assert.Equal(4u, BitConverter.ToUInt32(value, 0));
                    Assert.Equal(8000000u, BitConverter.ToUInt32(value, 4));
                }
                // The install must put target\bin first on the system Path.
                Assert.Equal(s.Target + @"\bin", s.SystemPath().First());
                Assert.Contains("pctdbs", File.ReadAllText(s.Services));
                // Single requires exactly one add element with this invariant name. Its type
                // attribute must resolve, through Type.GetType in the test process, to the factory
                // class itself.
                XElement entry = XDocument.Load(s.MachineConfig).Descendants("add").Single(e => (string)e.Attribute("invariant") == "ValroDex.Trip.Ado.Sql");
                Assert.Equal(typeof(ValroDex.Trip.Ado.Sql.TripSqlProviderFactory), Type.GetType((string)entry.Attribute("type")));
                // Assembly folder keys are checked only in the 32 view. The default value's first
                // four bytes are skipped, and the rest must be target\bin followed by a NUL
                // character.
                foreach (string key in new[] { @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\TRIPsql ADO.NET Provider", @"SOFTWARE\Microsoft\.NETFramework\v3.5\AssemblyFoldersEx\TRIPsql ADO.NET Provider" })
                    Assert.Equal(s.Target + "\\bin\0", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(s.Key("32", key), "="))).Substring(4));
                string log = s.Log("install");
                // The install log must record both ODBC tools being run with -q install.
                Assert.Contains("InstallOdbc32: asked to -q install", log);
                Assert.Contains("InstallOdbc64: asked to -q install", log);
                Assert.Contains("INSTALLATION COMPLETED", log);
            }
        }

        [Fact]
        public void UninstallRemovesWhatInstallAdded()
        {
            using (Scratch s = new Scratch())
            {
                Assert.Equal(0, s.Host());
                // Uninstall runs against the target that the first call installed into.
                Assert.Equal(0, s.Host("/u"));

                // The whole key folder must be gone in both views, not just its values.
                Assert.False(Directory.Exists(s.Key("32", TripKey)));
                Assert.False(Directory.Exists(s.Key("64", TripKey)));
                Assert.Empty(s.SystemPath());
                Assert.DoesNotContain(Provider, File.ReadAllText(s.MachineConfig));
                Assert.False(Directory.Exists(s.Key("32", @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\TRIPsql ADO.NET Provider")));
                Assert.False(Directory.Exists(s.Key("32", @"SOFTWARE\Microsoft\.NETFramework\v3.5\AssemblyFoldersEx\TRIPsql ADO.NET Provider")));
                // Only the 32-bit tool's uninstall call is checked in the uninstall log.
                Assert.Contains("InstallOdbc32: asked to -q uninstall", s.Log("uninstall"));
            }
        }

        [Fact]
        public void FailedInstallIsRolledBackAndLogged()
        {
            using (Scratch s = new Scratch(withOdbcTools: false))
            {
                string stderr;
                // Without the ODBC tools in bin, the host must exit with 1 and explain the failure
                // on stderr.
                Assert.Equal(1, s.Host(out stderr));

                Assert.Contains("TRIPsql setup failed", stderr);
                // The failure is logged in two files: install_* reports the failed installation
                // and failed-install_* reports the rollback.
                Assert.Contains("INSTALLATION FAILED", s.Log("install"));
                Assert.Contains("ROLLBACK COMPLETED", s.Log("failed-install"));
                // After the rollback, no release value may remain in either registry view.
                Assert.False(File.Exists(Path.Combine(s.Key("32", TripKey), "=RELEASECODE")));
                Assert.False(File.Exists(Path.Combine(s.Key("64", TripKey), "=RELEASECODE")));
            }
        }

        [Fact]
        public void SecondInstallIsRefusedAsAnOlderInstallation()
        {
            using (Scratch s = new Scratch())
            {
                Assert.Equal(0, s.Host());
                string stderr;
                // A second install into the same target is refused with exit code 1. The first
                // install's value stays in place.
                Assert.Equal(1, s.Host(out stderr));
                Assert.Contains("older TRIPsql installation", stderr);
                Assert.True(File.Exists(Path.Combine(s.Key("64", TripKey), "=RELEASECODE")));
            }
        }

        [Fact]
        public void InstallAddsNoSecondPathOrServicesEntry()
        {
            using (Scratch s = new Scratch())
            {
                string bin = s.Target + @"\bin";
                Directory.CreateDirectory(Path.GetDirectoryName(s.PathValues));
                // The Path is seeded with bin in the middle. For example,
                // "C:\Windows;<bin>;C:\Tools" must become "<bin>;C:\Windows;C:\Tools": bin moves
                // to the front and is not added a second time.
                File.WriteAllText(s.PathValues, "<values><value name=\"Path\" type=\"expand\">C:\\Windows;" + bin + ";C:\\Tools</value></values>");
                // A services entry that already exists, with its own port and comment, must be
                // left exactly as it is.
                string services = "# services\npctdbs\t\t12345/tcp\t# kept as it is\n";
                File.WriteAllText(s.Services, services);

                Assert.Equal(0, s.Host());

                Assert.Equal(new[] { bin, @"C:\Windows", @"C:\Tools" }, s.SystemPath());
                // The services file must be byte-for-byte unchanged.
                Assert.Equal(services, File.ReadAllText(s.Services));
            }
        }
    }
}
