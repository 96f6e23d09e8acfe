using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ValroDex.Trip.TripSql.Install;

namespace ValroDex.Trip.TripSql
{
    /// <summary>
    /// A PATH-style list of directories, separated by semicolons.
    /// </summary>
    internal class Path
    {
        private const string ENVIRONMENT_KEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        /// <summary>
        /// Filled on the first read and cached after that. Registry changes made later by others
        /// are not seen.
        /// </summary>
        private static Path m_systemPath;
        private List<string> m_dirs = new List<string>();

        /// <summary>
        /// The machine-wide PATH, as kept in the registry.
        /// </summary>
        internal static Path SystemPath
        {
            get
            {
                if (m_systemPath == null)
                {
                    m_systemPath = new Path();
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(ENVIRONMENT_KEY);
                    if (key != null)
                    {
                        // DoNotExpandEnvironmentNames keeps entries such as %SystemRoot% as
                        // written, so Save writes them back unexpanded.
                        string value = Convert.ToString(key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                        // Empty items from doubled or trailing semicolons are dropped, so Save
                        // leaves them out.
                        m_systemPath.m_dirs.AddRange(value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        key.Close();
                    }
                }
                return m_systemPath;
            }
        }

        /// <summary>
        /// Puts the directory first in the list, without a second copy of it.
        /// </summary>
        internal void Add(string dir)
        {
            Remove(dir);
            // The front of the list is searched first, so the added directory wins over later
            // ones.
            m_dirs.Insert(0, dir);
        }

        /// <summary>
        /// Removes every copy of the directory from the list.
        /// </summary>
        internal void Remove(string dir)
        {
            // Case and trailing backslashes are ignored, so "C:\Bin\" and "c:\bin" count as one
            // directory.
            string name = dir.TrimEnd('\\');
            m_dirs.RemoveAll(delegate(string d) { return d.TrimEnd('\\').Equals(name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Writes the system PATH back to the registry and announces the change.
        /// </summary>
        internal void Save()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(ENVIRONMENT_KEY);
            // ExpandString keeps %...% references expanding when the value is read.
            key.SetValue("Path", string.Join(";", m_dirs.ToArray()), RegistryValueKind.ExpandString);
            key.Close();
            Win32Notifications.EnvironmentChanged();
        }
    }
}
