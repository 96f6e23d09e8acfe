/*
 * Exercises TripRcs against a throwaway configuration file. Each test gets a fresh temporary
 * directory holding conf/tdbs.conf, with a privileged and a non-privileged section, and Dispose
 * deletes the whole tree. The tests cover reading entries and resolving symbols, edits that reach
 * disk only on SaveAndBackup, looking up comments by name or by exact text, and what happens when
 * the file does not exist.
 */
using System;
using System.IO;
using ValroDex.Trip.TripSql.Install;
using Xunit;

namespace ValroDex.Trip.Tests
{
    public class TripRcsTests : IDisposable
    {
        /// <summary>
        /// Both sections define TDBS_SYS with different values, so each lookup shows which section
        /// was read. The inline comment shows that a value read back stops before the # text.
        /// </summary>
        const string Head =
            "# TRIP configuration\n" +
            "[Privileged]\n" +
            "TDBS_SYS=${TDBS_HOME}/sys # system files\n" +
            "\n" +
            "[NonPrivileged]\n" +
            "#TDBS_LOG=off\n" +
            "TDBS_DATA=${TDBS_SYS}/data\n" +
            "TDBS_SYS=${TDBS_HOME}/db\n";
        /// <summary>
        /// A GUID in the name keeps parallel or repeated runs from sharing files.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "triprcs-" + Guid.NewGuid().ToString("N"));
        readonly string m_file;

        public TripRcsTests()
        {
            Directory.CreateDirectory(Path.Combine(m_dir, "conf"));
            m_file = Path.Combine(m_dir, "conf", "tdbs.conf");
            // The list has uneven spaces and the file ends in a blank line, so the saved output
            // shows both the trimming and where appended entries land.
            File.WriteAllText(m_file, Head + "LIST=a, b ,c\n\n");
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void ReadsEditsAndSavesWithABackup()
        {
            TripRcs rcs = new TripRcs(m_file);
            Assert.True(rcs.Exists);
            Assert.Equal("${TDBS_HOME}/sys", rcs.ReadPrivilegedEntry("tdbs_sys"));
            // TDBS_DATA expands through the non-privileged TDBS_SYS to ${TDBS_HOME}/db, and
            // TDBS_HOME is expected to resolve to the directory above conf, giving m_dir/db/data.
            Assert.Equal(m_dir + "/db/data", rcs.ResolveSymbols(rcs.ReadNonPrivilegedEntry("TDBS_DATA")));

            rcs.WriteNonPrivilegedEntry("TDBS_PORT", "23457");
            rcs.WriteNonPrivilegedComment("TDBS_TRACE=on");
            rcs.DeleteFromNonPrivilegedList("LIST", "b", ',', true);
            rcs.SaveAndBackup();

            // New entries go after the last entry but before the trailing blank line, and comments
            // gain a "# " prefix. Removing b also drops the spaces around the items that remain.
            Assert.Equal(Head + "LIST=a,c\nTDBS_PORT=23457\n# TDBS_TRACE=on\n\n", File.ReadAllText(m_file));
            string[] backups = Directory.GetFiles(Path.Combine(m_dir, "conf"), "tdbs.conf.backup-*");
            Assert.Single(backups);
            Assert.Equal(Head + "LIST=a, b ,c\n\n", File.ReadAllText(backups[0]));
        }

        [Fact]
        public void FindsCommentsByNameWhetherActiveOrNot()
        {
            TripRcs rcs = new TripRcs(m_file);
            // With false, the name matches regardless of spacing after '#'. With true, only the
            // exact line text counts, so the bare name below fails.
            Assert.True(rcs.HasNonPrivilegedComment("# TDBS_LOG", false));
            Assert.True(rcs.HasNonPrivilegedComment("#TDBS_LOG=off", true));
            Assert.False(rcs.HasNonPrivilegedComment("#TDBS_LOG", true));
            Assert.False(rcs.HasPrivilegedComment("TDBS_LOG", false));
        }

        [Fact]
        public void LeavesUnknownSymbolsAndAMissingFileAlone()
        {
            TripRcs rcs = new TripRcs(m_file);
            Assert.Equal("x/${NO_SUCH_SYMBOL_HERE}/y", rcs.ResolveSymbols("x/${NO_SUCH_SYMBOL_HERE}/y"));

            string path = Path.Combine(m_dir, "missing.conf");
            TripRcs missing = new TripRcs(path);
            Assert.False(missing.Exists);
            Assert.Empty(missing.GetNonPrivilegedSymbolByValue("x", true));
            missing.DeletePrivilegedEntry("TDBS_SYS");
            missing.DeleteNonPrivilegedEntry("TDBS_SYS");
            missing.WriteAnonymousEntry("TDBS_HOME", "/trip");
            // Deletes on a missing file do nothing, and saving creates the file with just the
            // anonymous entry, outside any section.
            missing.SaveAndBackup();
            Assert.Equal("TDBS_HOME=/trip\n", File.ReadAllText(path));
        }
    }
}
