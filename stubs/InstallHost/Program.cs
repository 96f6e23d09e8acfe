// Stand-in for InstallUtil, the host of the TRIPsql installer's custom actions:
// it does InstallUtil's part and no more.
//
//   InstallHost.exe /TARGETDIR=<dir> <assembly>        installs
//   InstallHost.exe /u /TARGETDIR=<dir> <assembly>     uninstalls
//
// Mono's System.Configuration.Install leaves Installer.Install and the other
// phases empty, so, as Mono's own installutil does, the host runs each phase's
// OnBefore/OnAfter handlers itself, and rolls back a failed install as
// TransactedInstaller does. Parameters go to the installers' context without
// their leading slash, which Mono's InstallContext would keep in the name.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace ValroDex.Trip.TripSql.InstallHost
{
    /// <summary>
    /// Runs the installers of an assembly inside a transaction, as InstallUtil does.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            bool uninstall = false;
            ArrayList parameters = new ArrayList();
            string assembly = null;
            foreach (string arg in args)
            {
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                    uninstall = true;
                else if (arg.StartsWith("/") && arg.IndexOf('=') > 0)
                    parameters.Add(arg.Substring(1));
                else
                    assembly = arg;
            }
            if (assembly == null)
            {
                Console.Error.WriteLine("usage: InstallHost.exe [/u] /TARGETDIR=<dir> <assembly>");
                return 2;
            }
            InstallContext context = new InstallContext(null, (string[])parameters.ToArray(typeof(string)));

            foreach (Type type in Assembly.LoadFrom(assembly).GetExportedTypes())
            {
                if (!typeof(Installer).IsAssignableFrom(type) || !RunInstallerAttribute.Yes.Equals(TypeDescriptor.GetAttributes(type)[typeof(RunInstallerAttribute)]))
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                Hashtable state = new Hashtable();
                try
                {
                    Run(installer, uninstall ? "Uninstall" : "Install", state);
                }
                catch (Exception x)
                {
                    Console.Error.WriteLine(x.Message);
                    if (!uninstall)
                    {
                        try
                        {
                            Run(installer, "Rollback", state);
                        }
                        catch (Exception r)
                        {
                            Console.Error.WriteLine("Rollback failed: " + r.Message);
                        }
                    }
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs one phase of an installer between its OnBefore and OnAfter handlers.
        /// </summary>
        static void Run(Installer installer, string phase, IDictionary state)
        {
            try
            {
                foreach (string name in new string[] { "OnBefore" + phase, phase, "OnAfter" + phase })
                {
                    installer.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                        new Type[] { typeof(IDictionary) }, null).Invoke(installer, new object[] { state });
                }
            }
            catch (TargetInvocationException x)
            {
                throw x.InnerException;
            }
        }
    }
}
