using System;
using System.IO;

namespace ValroDex.Trip.TripSql.Install
{
    /// <summary>
    /// The services database of the machine (%SystemRoot%\System32\drivers\etc\services).
    /// </summary>
    internal class ServicesFile
    {
        /// <summary>
        /// Makes sure the services database has an entry for the service;
        /// an entry already there for that name is left as it is.
        /// </summary>
        public static void Add(string name, int port, string protocol, string comment)
        {
            string path = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\services");
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            // Fields are split on spaces, tabs and '\r', so CRLF files match too. The first field
            // is the service name.
            foreach (string line in text.Split('\n'))
            {
                string[] fields = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Comment lines and one-field lines do not count. Only the name is compared,
                // ignoring case; port and protocol are not.
                if (fields.Length > 1 && !fields[0].StartsWith("#") && fields[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    ErrorLog.AddInfo(string.Format("Service {0} is already defined in {1}", name, path));
                    return;
                }
            }
            // Ends the last line first so the new entry does not join it.
            if (text.Length > 0 && !text.EndsWith("\n"))
            {
                text += Environment.NewLine;
            }
            // Add("abc", 123, "tcp", "x") writes "abc" padded to 16, then "123/tcp" with the
            // protocol padded to 12, then "# x".
            File.WriteAllText(path, text + string.Format("{0,-16}{1}/{2,-12}# {3}", name, port, protocol, comment) + Environment.NewLine);
            ErrorLog.AddInfo(string.Format("Added service {0} ({1}/{2}) to {3}", name, port, protocol, path));
        }
    }
}
