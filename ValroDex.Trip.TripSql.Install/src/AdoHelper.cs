/*
 * Registers and unregisters an ADO.NET provider factory in two ways. The machine.config routines
 * edit the framework's DbProviderFactories list as XML and key on the invariant name, so adding is
 * skipped when a matching entry exists and removing touches only that entry. The assembly-folder
 * routines write or delete registry keys that point at the provider's directory. Each routine does
 * its own load and save. Only removal from machine.config catches failures, and it logs them as a
 * warning.
 */
namespace ValroDex.Trip.TripSql.Install
{
    using System;
    using System.Configuration.Install;
    using System.Management;
    using System.Xml;
    using Microsoft.Win32;

    internal class AdoHelper
    {
        /// <summary>
        /// Loads with whitespace preserved so the rest of machine.config keeps its layout when
        /// saved. An existing entry with the same invariant is left unchanged, because attributes
        /// are set and the file saved only on the branch that found none.
        /// </summary>
        internal static void AddToMachineConfig()
        {
            string configFilePath = Environment.ExpandEnvironmentVariables("%WinDir%\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG\\machine.config");

            XmlDocument xd = new XmlDocument();
            xd.PreserveWhitespace = true;
            xd.Load(configFilePath);

            XmlNode trippsqlNode = xd.SelectSingleNode("configuration/system.data/DbProviderFactories/add[@invariant=\"ValroDex.Trip.Ado.Sql\"]");

            if (trippsqlNode == null)
            {
                XmlNode config = xd.SelectSingleNode("configuration");
                if (config != null)
                {
                    // Missing system.data and DbProviderFactories parents are created in turn, so
                    // the new add element always ends up under configuration.
                    XmlNode system_data = config.SelectSingleNode("system.data");
                    if (system_data == null)
                    {
                        system_data = xd.CreateNode(XmlNodeType.Element, "system.data", "");
                        config.AppendChild(system_data);
                    }

                    XmlNode factories = system_data.SelectSingleNode("DbProviderFactories");
                    if (factories == null)
                    {
                        factories = xd.CreateNode(XmlNodeType.Element, "DbProviderFactories", "");
                        system_data.AppendChild(factories);
                    }

                    trippsqlNode = xd.CreateNode(XmlNodeType.Element, "add", "");
                    // The attributes are created empty here and filled in by name further down.
                    trippsqlNode.Attributes.SetNamedItem(xd.CreateAttribute("name"));
                    trippsqlNode.Attributes.SetNamedItem(xd.CreateAttribute("invariant"));
                    trippsqlNode.Attributes.SetNamedItem(xd.CreateAttribute("description"));
                    trippsqlNode.Attributes.SetNamedItem(xd.CreateAttribute("type"));

                    factories.AppendChild(trippsqlNode);
                }

                trippsqlNode.Attributes.GetNamedItem("name").Value = "TRIPado .NET Data Provider";
                trippsqlNode.Attributes.GetNamedItem("invariant").Value = "ValroDex.Trip.Ado.Sql";
                trippsqlNode.Attributes.GetNamedItem("description").Value = ".Net Framework Data Provider for TRIPsql";
                trippsqlNode.Attributes.GetNamedItem("type").Value = "ValroDex.Trip.Ado.Sql.TripSqlProviderFactory, ValroDex.Trip.Ado, Version=8.0.0.0, Culture=neutral, PublicKeyToken=25a7082d6aafebe8, processorArchitecture=MSIL";

                xd.Save(configFilePath);
            }
        }
        
        /// <summary>
        /// Writes the given directory, with an empty value name, under two registry keys: one below
        /// AssemblyFolders and one below the v3.5 AssemblyFoldersEx.
        /// </summary>
        internal static void AddToAssemblyFolders(string assemblypath)
        {
            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders\\TRIPsql ADO.NET Provider", true, "", assemblypath);
            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Microsoft\\.NETFramework\\v3.5\\AssemblyFoldersEx\\TRIPsql ADO.NET Provider", true, "", assemblypath);
        }

        /// <summary>
        /// Finds the entry by the same invariant that AddToMachineConfig writes, and saves only
        /// when something was removed. Any exception, including a missing or unreadable file, is
        /// logged as a warning instead of being thrown, so the uninstall continues.
        /// </summary>
        internal static void RemoveFromMachineConfig()
        {
            string configFilePath = Environment.ExpandEnvironmentVariables("%WinDir%\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG\\machine.config");

            try
            {
                XmlDocument xd = new XmlDocument();
                xd.PreserveWhitespace = true;
                xd.Load(configFilePath);

                XmlNode systemDataNode = xd.SelectSingleNode("configuration/system.data/DbProviderFactories");
                if (systemDataNode != null)
                {
                    XmlNode trippsqlNode = systemDataNode.SelectSingleNode("add[@invariant=\"ValroDex.Trip.Ado.Sql\"]");
                    if (trippsqlNode != null)
                    {
                        systemDataNode.RemoveChild(trippsqlNode);
                        xd.Save(configFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.AddWarning("Failure to remove ADO provider.", ex);
            }
        }

        internal static void RemoveFromAssemblyFolders()
        {
            // Deletes the same subkey name from both parent keys that AddToAssemblyFolders writes
            // under.
            Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders", "TRIPsql ADO.NET Provider");
            Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Microsoft\\.NETFramework\\v3.5\\AssemblyFoldersEx", "TRIPsql ADO.NET Provider");
        }
    }
}
