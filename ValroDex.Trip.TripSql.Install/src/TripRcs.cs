/*
 * Reads a configuration file made of bracketed sections into memory, lets callers query and edit
 * it, and writes it back. Load starts with an unnamed section for lines before any header, opens a
 * new section at each header, and remembers the [Privileged] and [NonPrivileged] sections when
 * they are present. The public read, write, delete and comment methods each work on one of those
 * three sections and do nothing, or return a default, when that section is absent. Save renders
 * the sections in load order. SaveAndBackup writes through a temporary file after copying the old
 * file aside. ResolveSymbols expands ${name} references using the file's location, the environment
 * and the non-privileged section.
 */
namespace ValroDex.Trip.TripSql.Install
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Microsoft.Win32;

    public class TripRcs
    {
        /// <summary>
        /// Path given to Load; SaveAndBackup overwrites this file and ResolveSymbols derives
        /// TDBS_HOME from it.
        /// </summary>
        string m_filename;
        /// <summary>
        /// Holds one section's header, as read with its brackets, and its entries in file order;
        /// the unnamed section has an empty name and writes no header.
        /// </summary>
        public class Section
        {
            string name;

            public string Name
            {
                get { return this.name; }
            }
            List<RcsEntry> m_content;

            public static readonly string PRIVILEGED = "[Privileged]";
            public static readonly string NONPRIVILEGED = "[NonPrivileged]";

            /// <summary>
            /// Exact mode compares the whole stored comment case-insensitively, so cmt should carry
            /// the '#' prefix. Otherwise it matches when the stored comment starts with cmt, or
            /// when one still starts with the other after leading '#' and space characters are
            /// stripped from both. For example, "foo" matches "# Foo bar".
            /// </summary>
            public bool HasComment(string cmt, bool exactMatch) {
                foreach (RcsEntry entry in m_content) {
                    if(entry is RcsComment)
                    {
                        RcsComment c = (RcsComment)entry;
                        if(exactMatch)
                        {
                            if (c.Comment.Equals(cmt, StringComparison.CurrentCultureIgnoreCase))
                                return true;
                            continue;
                        }
                        if(!exactMatch && c.Comment.StartsWith(cmt, StringComparison.CurrentCultureIgnoreCase))
                            return true;
                        if(!exactMatch) {
                            string temp1 = cmt;
                            for(int i = 0; i < temp1.Length; i++) {
                                if (temp1[i] != '#' && temp1[i] != ' ') {
                                    if (i > 0) temp1 = temp1.Substring(i);
                                    break;
                                }
                            }
                            string temp2 = c.Comment;
                            for(int i = 0; i < temp2.Length; i++) {
                                if (temp2[i] != '#' && temp2[i] != ' ') {
                                    if (i > 0) temp2 = temp2.Substring(i);
                                    break;
                                }
                            }
                            if (temp2.StartsWith(temp1, StringComparison.CurrentCultureIgnoreCase))
                                return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Exact mode tests case-insensitive equality of the value; otherwise it uses a
            /// case-insensitive substring test, so "bin" matches "C:\Tools\Bin\x". Results come in
            /// section order, and the list is empty when nothing matches.
            /// </summary>
            public List<RcsVariable> GetEntryByValue(string value, bool exact)
            {
                List<RcsVariable> vars = new List<RcsVariable>(); 
                foreach (RcsEntry entry in m_content)
                {
                    if (entry is RcsVariable)
                    {
                        RcsVariable v = (RcsVariable)entry;
                        if(exact && v.Value.Equals(value, StringComparison.CurrentCultureIgnoreCase) || !exact && v.Value.ToLower().Contains(value.ToLower()))
                            vars.Add(v);
                    }
                }
                return vars;
            }

            /// <summary>
            /// Returns the first variable in section order whose name matches case-insensitively,
            /// or null.
            /// </summary>
            public RcsVariable GetEntry(string name)
            {
                foreach (RcsEntry entry in m_content)
                {
                    if (entry is RcsVariable)
                    {
                        RcsVariable v = (RcsVariable)entry;
                        if (v.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            return v;
                    }
                }
                return null;
            }

            /// <summary>
            /// Getting returns null for a missing name. Setting updates the first match, or appends
            /// a new variable at the very end, after any trailing blank lines.
            /// </summary>
            public string this[string name]
            {
                get { 
                    RcsVariable v = GetEntry(name);
                    if (v == null) return null;
                    return v.Value;
                }
                set
                {
                    RcsVariable v = GetEntry(name);
                    if(v == null) {
                        Add(new RcsVariable(name, value));
                    } else 
                        v.Value = value;
                }
            }

            protected internal Section(string name)
            {
                this.name = name;
                this.m_content = new List<RcsEntry>();
            }

            protected internal void Add(RcsEntry entry)
            {
                Add(entry, false);
            }

            /// <summary>
            /// With beforeEmptyLine, the entry is inserted just after the last non-blank entry so
            /// that trailing blank lines stay at the end; for example, [var, comment, blank, blank]
            /// receives it at index 2. When the last entry is non-blank, or the section is empty or
            /// holds only blank lines, the entry is appended.
            /// </summary>
            protected internal void Add(RcsEntry entry, bool beforeEmptyLine)
            {
                bool added = false;
                if (beforeEmptyLine && m_content.Count > 0)
                {
                    for (int i = m_content.Count - 1; i >= 0; i--)
                    {
                        RcsEntry e = m_content[i];
                        if (e is RcsEmptyLine)
                            continue;
                        if(i < m_content.Count - 1)  {
                            m_content.Insert(i + 1, entry);
                            added = true;
                        }
                        break;
                    }
                }
                if(!added)
                    m_content.Add(entry);
            }

            /// <summary>
            /// Walks backward so that RemoveAt does not shift entries still to be checked; every
            /// variable with that name is removed, not just the first.
            /// </summary>
            protected internal void Delete(string name) {
                for (int i = m_content.Count - 1; i >= 0; i--){
                    RcsEntry e = m_content[i];
                    if (e is RcsVariable) {
                        RcsVariable v = (RcsVariable)e;
                        if(v.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            m_content.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Unlike GetEntry, searches from the end and so returns the last matching variable.
            /// </summary>
            protected internal RcsVariable GetVariable(string name)
            {
                for (int i = m_content.Count - 1; i >= 0; i--)
                {
                    RcsEntry e = m_content[i];
                    if (e is RcsVariable)
                    {
                        RcsVariable v = (RcsVariable)e;
                        if (v.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                            return v;
                    }
                }
                return null;
            }

            /// <summary>
            /// Writes one line per entry; a multi-line comment carries its own '\n' breaks inside
            /// that line.
            /// </summary>
            public void Render(TextWriter w)
            {
                if (name != null && name.Length > 0)
                    w.WriteLine(name);

                foreach (RcsEntry entry in m_content)
                {
                    w.WriteLine(entry.Render());
                }
            }
        }

        /// <summary>
        /// All sections in file order; the first is always the unnamed section created by Load.
        /// </summary>
        List<Section> m_content;
        /// <summary>
        /// These two are set only when Load meets the matching header and stay null otherwise,
        /// which the public methods check for.
        /// </summary>
        protected Section privileged;
        protected Section nonPrivileged;
        /// <summary>
        /// Always the unnamed leading section, set by Load before the file is read.
        /// </summary>
        protected Section anonymous;
        bool exists;

        /// <summary>
        /// Accepts the name with or without brackets, so "Privileged" and "[Privileged]" resolve to
        /// the same section; returns null when no section has that header.
        /// </summary>
        public Section this[string name] {
            get {
                string s = name.StartsWith("[") && name.EndsWith("]") ? name : "[" + name + "]";
                foreach (Section section in m_content) {
                    if(section.Name.Equals(s, StringComparison.InvariantCultureIgnoreCase))
                        return section;
                }
                return null;
            }
        }

        public bool Exists { get { return exists; } }

        public TripRcs() : this(RcsFileName) {}

        public TripRcs(string rcsPath)
        {
            Load(rcsPath);
        }

        /// <summary>
        /// Reads TDBS_HOME from a machine-level registry key and appends the conf\tdbs.conf
        /// subpath. A missing key or value falls back to a fixed path.
        /// </summary>
        public static string RcsFileName
        {
            get
            {
                string path;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bramezo\TRIPsystem", false);
                if (key == null) {
                    path = @"C:\TRIPrcs";
                } else {
                    object value = key.GetValue("TDBS_HOME");
                    if (value == null) {
                        path = @"C:\TRIPrcs";
                    } else {
                        path = value + @"\conf\tdbs.conf";
                    }
                    key.Close();
                }
                return path;
            }
        }
       
        /*
         * reads rcs and search for variables to pass values back
         * format:
         * symbol = value
         * symbol reference with ${tdbs_home}
         */

        public string ResolveSymbols(string symstr)
        {
            return ResolveSymbols(symstr, 0);
        }

        /// <summary>
        /// Copies the text between references and replaces each ${symbol} with the first value
        /// found, in this order: for TDBS_HOME, the parent of the loaded file's directory; then an
        /// environment variable; then a non-privileged variable. A value that itself contains "${"
        /// is resolved again, nested at most ten levels deep. Unknown symbols are kept as written,
        /// braces included. An unclosed "${" ends the scan, and the rest is copied verbatim.
        /// Example: with file C:\T\conf\tdbs.conf, "${TDBS_HOME}\bin" becomes "C:\T\bin".
        /// </summary>
        string ResolveSymbols(string symstr, int level)
        {
            StringBuilder returnValue = new StringBuilder();
            string symbol;
            string valueString;
            int symbolPosition;
            int s, e;
            int p = 0;

            s = symbolPosition = symstr.IndexOf("${", p);
            while (symbolPosition >= 0)
            {
                if (symbolPosition - p > 0)
                    returnValue.Append(symstr.Substring(p, symbolPosition - p));
                p = symbolPosition;

                if ((s = symstr.IndexOf('}', symbolPosition + 2)) < 0)
                    break;

                valueString = null;
                symbol = symstr.Substring(symbolPosition + 2, s - symbolPosition - 2);

                if (symbol.Equals("TDBS_HOME", StringComparison.InvariantCultureIgnoreCase))
                {
                    FileInfo f = new FileInfo(m_filename);
                    DirectoryInfo d = f.Directory;
                    if(d != null) d = d.Parent;
                    if(d != null) valueString = d.FullName;
                }

                if(valueString == null)
                    valueString = Environment.GetEnvironmentVariable(symbol);

                if(valueString == null && HasNonPrivilegedEntry(symbol))
                    valueString = ReadNonPrivilegedEntry(symbol);

                if (valueString != null)
                {
                    if(level < 10 && valueString.Contains("${"))
                        valueString = ResolveSymbols(valueString, level + 1);
                    returnValue.Append(valueString);
                } else {
                    returnValue.Append(symstr.Substring(symbolPosition, s - symbolPosition + 1));
                }
                p = s + 1;
                symbolPosition = symstr.IndexOf("${", p);
            }
            if (p < symstr.Length)
                returnValue.Append(symstr.Substring(p));
            return returnValue.ToString();
        }

        public bool HasPrivilegedEntry(string name)
        {
            return HasEntry(privileged, name);
        }

        public bool HasNonPrivilegedEntry(string name)
        {
            return HasEntry(nonPrivileged, name);
        }

        /// <summary>
        /// A null section counts as having no entry.
        /// </summary>
        bool HasEntry(Section s, string name)
        {
            RcsVariable entry = null;
            if (s != null)
            { 
                entry = s.GetEntry(name);
            }
            if (entry != null)
                return true;
            return false;
        }

        public string ReadPrivilegedEntry(string name)
        {
            return ReadEntry(privileged, name);
        }

        public string ReadNonPrivilegedEntry(string name)
        {
            return ReadEntry(nonPrivileged, name);
        }

        /// <summary>
        /// Names are returned in section order; an absent section gives an empty array.
        /// </summary>
        public string[] GetNonPrivilegedSymbolByValue(string value, bool exact)
        {
            if (nonPrivileged == null)
                return new string[0];
            List<RcsVariable> nonprivVariables = nonPrivileged.GetEntryByValue(value, exact);
            string[] a =  new string[nonprivVariables.Count];
            for (int i = 0; i < nonprivVariables.Count; i++)
            {
                a[i] = nonprivVariables[i].Name;
            }
            return a;
		}

        /// <summary>
        /// Returns "" for a missing section or name, so an empty value and an absent one look the
        /// same here; the Has methods tell them apart.
        /// </summary>
        string ReadEntry(Section s, string name)
        {
            RcsVariable entry = null;
            if (s != null)
            {
                entry = s.GetEntry(name);
            }
            if (entry != null)
                return entry.Value;
            else return "";
        }

        public void WritePrivilegedEntry(string name, string value)
        {
            WriteEntry(privileged, name, value);
        }

        public void WriteNonPrivilegedEntry(string name, string value)
        {
            WriteEntry(nonPrivileged, name, value);
        }

        public void WriteAnonymousEntry(string name, string value)
        {
            WriteEntry(anonymous, name, value);
        }

        /// <summary>
        /// A new variable goes in before the section's trailing blank lines. An existing one keeps
        /// its place and trailing comment, and only its value changes. When the section is missing,
        /// the write is dropped.
        /// </summary>
        void WriteEntry(Section s, string name, string value)
        {
            RcsVariable entry = null;
            if (s == null)
                return;

            entry = s.GetEntry(name);
            if (entry == null)
            {
                entry = new RcsVariable(name, value);
                s.Add(entry, true);
            } else {
                entry.Value = value;
            }

        }

        public void WritePrivilegedComment(string comment)
        {
            WriteComment(privileged, comment);
        }

        public void WriteNonPrivilegedComment(string comment)
        {
            WriteComment(nonPrivileged, comment);
        }

        public void WriteAnonymousComment(string comment)
        {
            WriteComment(anonymous, comment);
        }

        /// <summary>
        /// The text is normalized by RcsComment and placed before trailing blank lines, even when
        /// an identical comment already exists; the Has…Comment methods can check first.
        /// </summary>
        void WriteComment(Section s, string comment)
        {
            if (s == null)
                return;
            s.Add(new RcsComment(comment), true);
            return;
        }

        public bool HasPrivilegedComment(string comment, bool exactMatch)
        {
            if (privileged == null)
                return false;
            return privileged.HasComment(comment, exactMatch);
        }
        
        public bool HasNonPrivilegedComment(string comment, bool exactMatch)
        {
            if (nonPrivileged == null)
                return false;
            return nonPrivileged.HasComment(comment, exactMatch);
        }

        public void DeleteNonPrivilegedEntry(string name)
        {
            if (nonPrivileged == null)
                return;
            nonPrivileged.Delete(name);
        }

        /// <summary>
        /// Rewrites a delimited list value without the given item, compared ignoring case; nothing
        /// happens when the section or the variable is missing.
        /// </summary>
        public void DeleteFromNonPrivilegedList(string name, string item, char delim, bool trimspace)
        {
            if (nonPrivileged == null || nonPrivileged[name] == null)
                return;
            string val = this.DeleteFromList(this.nonPrivileged[name], item, delim, trimspace);
            nonPrivileged[name] = val;
        }

        /// <summary>
        /// Empty pieces are dropped, and with trimspace the remaining pieces are stored trimmed.
        /// For example, "a; b;;c" with ';' and item "B" becomes "a;c". Null or empty input gives
        /// "".
        /// </summary>
        string DeleteFromList(string val, string item, char delim, bool trimspace)
        {
            if (val == null || val.Length == 0)
                return "";
            string[] elements = val.Split(new char[] { delim }, StringSplitOptions.RemoveEmptyEntries);
            List<string> newElements = new List<string>();
            foreach (string ss in elements) {
                string a = trimspace ? ss.Trim() : ss;
                if(!a.Equals(item, StringComparison.InvariantCultureIgnoreCase))
                    newElements.Add(a);
            }
            StringBuilder newStr = new StringBuilder();
            foreach(string ss in newElements) {
                if (newStr.Length > 0)
                    newStr.Append(delim);
                newStr.Append(ss);
            }
            return newStr.ToString();
        }

        public void DeletePrivilegedEntry(string name)
        {
            if (privileged == null)
                return;
            privileged.Delete(name);
        }

        /// <summary>
        /// No null check is needed here because Load always sets anonymous.
        /// </summary>
        public void DeleteAnonymousEntry(string name)
        {
            anonymous.Delete(name);
        }

        public void DeleteFromAnonymousList(string name, string item, char delim, bool trimspace)
        {
            if (anonymous == null || anonymous[name] == null)
                return;
            string val = this.DeleteFromList(this.anonymous[name], item, delim, trimspace);
            this.anonymous[name] = val;
        }

        public bool HasAnonymousEntry(string name)
        {
            if (anonymous == null)
                return false;
            return anonymous.GetEntry(name) != null;
        }

        /// <summary>
        /// Reads the whole file at once. A missing file leaves only the empty unnamed section, and
        /// Exists is false. Each trimmed line starting with '[' opens a new section, blank lines
        /// and '#' lines are kept as entries, and name=value lines become variables.
        /// </summary>
        void Load(string rcsPath)
        {
            int i;
            int n = 0;
            string line;
            RcsVariable var;
            Section currentSection = new Section("");
            m_filename = rcsPath;
            m_content = new List<Section>();
            m_content.Add(currentSection);
            anonymous = currentSection;

            if (!File.Exists(rcsPath)) {
                exists = false;
                return;
            }
            exists = true;

            string[] lines = File.ReadAllLines(rcsPath);
            {

                foreach (string raw in lines)
                {
                    n++;
                    line = raw;
                    line = line.Trim();
                    // The header is the whole trimmed line. A later duplicate [Privileged] or
                    // [NonPrivileged] header replaces the earlier one as the target of the
                    // matching methods, though both sections are still saved.
                    if (line.StartsWith("["))
                    {
                        currentSection = new Section(line);
                        m_content.Add(currentSection);
                        if (line.Equals(Section.PRIVILEGED, StringComparison.CurrentCultureIgnoreCase))
                        {
                            privileged = currentSection;
                        }
                        else if (line.Equals(Section.NONPRIVILEGED, StringComparison.CurrentCultureIgnoreCase))
                        {
                            nonPrivileged = currentSection;
                        }
                    }
                    else if (line.Length < 1)
                    {
                        currentSection.Add(new RcsEmptyLine(n));
                    }
                    else if (line.StartsWith("#"))
                    {
                        currentSection.Add(new RcsComment(line, n));
                    }
                    else
                    {
                        i = line.IndexOf('=');
                        if (i < 0)
                        {
                            // Lines that are neither a header, a comment nor contain '=' are
                            // dropped, so they disappear on the next save, and n is stepped back
                            // so they take no index.
                            n--;
                        }
                        else
                        {
                            var = new RcsVariable(line.Substring(0, i), "", n);
                            string line2 = line.Substring(i + 1);
                            // A '#' starts a trailing comment only when it is not the first
                            // character after '='. So "k=v # c" splits into value "v" and comment
                            // "# c", while "k=#x" keeps "#x" as the value.
                            i = line2.IndexOf('#');
                            if (i > 0)
                            {
                                var.TrailingComment = line2.Substring(i);
                                line2 = line2.Substring(0, i).TrimEnd();
                            }
                            var.Value = line2;
                            currentSection.Add(var);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts the backup in the directory holding the loaded file, or in C:\ when that can't be
        /// determined, and always asks for a unique backup name.
        /// </summary>
        public void SaveAndBackup()
        {
            string backupDirectory = null;
            try
            {
                DirectoryInfo tdbs_home = Directory.GetParent(m_filename);
                if(tdbs_home != null)
                    backupDirectory = tdbs_home.FullName;
            } catch (Exception) { }
            if (backupDirectory == null)
                backupDirectory = @"C:\";
            SaveAndBackup(backupDirectory, true);
        }

        /// <summary>
        /// Renders the new content to a temporary file first, then copies the current file to the
        /// backup path and the temporary file over the original, so a failure while rendering
        /// leaves the original untouched. The backup name is fifi.conf, nlp.conf or tdbs.conf
        /// (otherwise TRIPrcs) plus ".backup-" and the date. With useUniqueBackupFileName it gets a
        /// further "-YMD-hms-ms" suffix built from unpadded numbers. An existing backup with the
        /// same name is overwritten.
        /// </summary>
        public void SaveAndBackup(string backupDirectory, bool useUniqueBackupFileName)
        {
            string backupFilePath;
            string tempFilePath;
            backupFilePath = backupDirectory.EndsWith("\\") ? backupDirectory : backupDirectory + "\\";
            if (m_filename != null && m_filename.EndsWith("fifi.conf"))
                backupFilePath = backupFilePath + "fifi.conf.backup-" + DateTime.Now.ToString("yyyyMMdd");
            else if (m_filename != null && m_filename.EndsWith("nlp.conf"))
                backupFilePath = backupFilePath + "nlp.conf.backup-" + DateTime.Now.ToString("yyyyMMdd");
            else if (m_filename != null && m_filename.EndsWith("tdbs.conf"))
                backupFilePath = backupFilePath + "tdbs.conf.backup-" + DateTime.Now.ToString("yyyyMMdd");
            else 
                backupFilePath = backupFilePath + "TRIPrcs.backup-" + DateTime.Now.ToString("yyyyMMdd");
            // GetTempFileName creates the file, so it is removed here before Save recreates it.
            tempFilePath = Path.GetTempFileName();
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            Save(tempFilePath);
            if (useUniqueBackupFileName)
            {
                DateTime n = DateTime.Now;
                backupFilePath += string.Format("-{0}{1}{2}-{3}{4}{5}-{6}", n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second, n.Millisecond);
            }
            if (File.Exists(m_filename))
                File.Copy(m_filename, backupFilePath, true);
            File.Copy(tempFilePath, m_filename, true);
            File.Delete(tempFilePath);
        }

        /// <summary>
        /// Replaces any existing file at rcsPath and writes every section in load order, so blank
        /// lines and comments come back out, using StreamWriter's default UTF-8 encoding.
        /// </summary>
        public void Save(string rcsPath)
        {
            if (File.Exists(rcsPath))
            {
                File.Delete(rcsPath);
            }
            FileStream stream = File.Create(rcsPath);
            TextWriter w = new StreamWriter(stream);
            foreach (Section section in m_content)
            {
                section.Render(w);
            }
            w.Close();
        }

    }
}
