using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ValroDex.Trip.TripSql.Install
{
    /// <summary>
    /// The log of the installer's custom actions: timed entries with a level,
    /// written to a file and shown to the person installing.
    /// </summary>
    internal static class ErrorLog
    {
        private enum Level
        {
            /// <summary>
            /// Every level except INFO counts toward HasWarningsOrErrors.
            /// </summary>
            INFO,
            WARNING,
            ERROR,
            FATAL
        }
        //
        private static List<string> m_entries = new List<string>();
        /// <summary>
        /// Counts WARNING, ERROR and FATAL entries. It is never reset.
        /// </summary>
        private static int m_nWarningsAndErrors = 0;
        /// <summary>
        /// Once set, it stays set for the life of the process.
        /// </summary>
        private static bool m_bCheckpoint = false;

        /// <summary>
        /// True when a warning, an error or a fatal error has been logged.
        /// </summary>
        public static bool HasWarningsOrErrors
        {
            get { return m_nWarningsAndErrors > 0; }
        }

        /// <summary>
        /// The number of warnings, errors and fatal errors logged so far.
        /// </summary>
        public static int WarningAndErrorCount
        {
            get { return m_nWarningsAndErrors; }
        }

        public static void AddInfo(string message)
        {
            Add(Level.INFO, message, null);
        }

        public static void AddWarning(string message)
        {
            Add(Level.WARNING, message, null);
        }

        public static void AddWarning(string message, Exception x)
        {
            Add(Level.WARNING, message, x);
        }

        public static void AddError(string message, Exception x)
        {
            Add(Level.ERROR, message, x);
        }

        public static void AddFatal(string message, Exception x)
        {
            Add(Level.FATAL, message, x);
        }

        private static void Add(Level level, string message, Exception x)
        {
            StringBuilder sb = new StringBuilder();
            // Times are local. The level is padded to 7 characters, the width of WARNING, so the
            // messages line up.
            sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} {1,-7} {2}", DateTime.Now, level, message);
            if (x != null)
            {
                // Only the exception's type name and message are kept, with no stack trace or
                // inner exception.
                sb.AppendFormat(" ({0}: {1})", x.GetType().Name, x.Message);
            }
            m_entries.Add(sb.ToString());
            if (level != Level.INFO)
            {
                m_nWarningsAndErrors++;
            }
        }

        /// <summary>
        /// Marks the log as analyzed from here on: a later WriteFile stores the
        /// log (all of it) only if warnings or errors had occurred.
        /// </summary>
        public static void SetCheckpoint()
        {
            m_bCheckpoint = true;
        }

        /// <summary>
        /// Writes the log as text to the given file.
        /// </summary>
        public static void WriteFile(string path)
        {
            // After a checkpoint, a log holding only INFO entries is not written. Without a
            // checkpoint it is always written.
            if (m_bCheckpoint && !HasWarningsOrErrors)
            {
                return;
            }
            // Replaces any file already at that path.
            File.WriteAllLines(path, m_entries.ToArray());
        }

        /// <summary>
        /// Shows the log to the person installing, after an operation that
        /// completed (with warnings) or one that failed.
        /// </summary>
        public static void Show(bool completed)
        {
            string title = completed ? "TRIPsql setup completed with warnings" : "TRIPsql setup failed";
            try
            {
                Form form = new Form();
                form.Text = title;
                form.Width = 640;
                form.Height = 400;
                TextBox text = new TextBox();
                text.Multiline = true;
                text.ReadOnly = true;
                text.ScrollBars = ScrollBars.Both;
                text.Dock = DockStyle.Fill;
                text.Text = string.Join(Environment.NewLine, m_entries.ToArray());
                form.Controls.Add(text);
                // Blocks until the person closes the window.
                form.ShowDialog();
                form.Dispose();
            }
            catch (Exception x)
            {
                // No desktop to show it on: the log goes to the console instead
                Console.Error.WriteLine("{0} ({1})", title, x.Message);
                Console.Error.WriteLine(string.Join(Environment.NewLine, m_entries.ToArray()));
            }
        }
    }
}
