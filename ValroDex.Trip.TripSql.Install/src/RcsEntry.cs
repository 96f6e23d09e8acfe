/*
 * Models one line of a configuration file as a blank line, a comment or a name=value variable, and
 * each of these renders itself back to text. Every entry carries an index set by the loader, or -1
 * when it is created in code. Comment and trailing-comment text is normalized to begin with '#'
 * when assigned, so rendering never has to add it.
 */
namespace ValroDex.Trip.TripSql.Install
{
    using System;
    using System.Text;

    //# Comment
    //variable=value
    public abstract class RcsEntry
    {
        /// <summary>
        /// Position assigned by the loader; -1 marks an entry built in code rather than read from a
        /// file.
        /// </summary>
        int index;

        public int Index
        {
            get { return this.index; }
        }

        public RcsEntry() : this(-1)
        {
        }

        public RcsEntry(int index)
        {
            this.index = index;
        }

        public abstract string Render();
    }
    public class RcsEmptyLine : RcsEntry
    {
        public RcsEmptyLine() : base()
        {
        }

        public RcsEmptyLine(int index) : base(index)
        {
        }

        public override string Render()
        {
            return "";
        }
    }
    public class RcsComment: RcsEntry
    {
        string comment;

        public string Comment
        {
            get { return this.comment; }
            set { this.comment = ToComment(value); }
        }

        public RcsComment(string comment)
        {
            this.Comment = comment;
        }

        public RcsComment(string comment, int index) : base(index)
        {
            this.Comment = comment;
        }

        /// <summary>
        /// Puts "# " in front of each line that lacks '#' and joins the lines with '\n'. For
        /// "a\n#b\n" the loop emits "# a", then '\n', then "#b", adds no break after the last line,
        /// and the empty final piece adds nothing, so the result is "# a\n#b". A null argument
        /// throws.
        /// </summary>
        public static string ToComment(string str)
        {
            int j, i;
            StringBuilder sb = new StringBuilder();
            j = i = 0;
            string temp;
            while((i = str.IndexOf("\n", j)) >= 0) {
                temp = str.Substring(j, i - j);
                if (!temp.StartsWith("#"))
                    sb.Append("# ");
                sb.Append(temp);
                j = i + 1;
                if (j < str.Length)
                    sb.Append('\n');
            }
            
            temp = str.Substring(j);
            if(temp.Length > 0) {
                if (!temp.StartsWith("#")) 
                    sb.Append("# ");
                sb.Append(temp);
            }
                
            return sb.ToString();
        }

        public override string Render()
        {
            return this.comment;
        }
    }
    public class RcsVariable: RcsEntry
    {
        string name;
        string value;
        string trailingComment;

        public string Name
        {
            get { return this.name; }
        }
        public string Value
        {
            get { return this.value; }
            // A null value is stored as an empty string.
            set { if (value != null) this.value = value; else this.value = ""; }
        }

        public string TrailingComment
        {
            get { return trailingComment; }
            set {
                // Text that already starts with '#' is kept as it is. Other non-empty text gets "#
                // " in front. An empty string clears the comment, so Render leaves off the
                // trailing part.
                if (value.StartsWith("#"))
                    trailingComment = value; 
                else if (value.Length > 0)
                    trailingComment = "# " + value; 
                else trailingComment = ""; 
            }
        }

        /// <summary>
        /// Name and value are stored as given and untrimmed, so a loaded line such as "key = v"
        /// keeps name "key " and value " v" and renders back with the same spacing.
        /// </summary>
        public RcsVariable(string name, string value, int index) : base(index)
        {
            this.name = name;
            this.value = value;
            this.trailingComment = "";
        }

        public RcsVariable(string name, string value)
        {
            this.name = name;
            this.value = value;
            this.trailingComment = "";
        }

        public override string Render()
        {
            if (trailingComment.Length == 0)
                return this.Name + "=" + this.Value;
            else return this.Name + "=" + this.Value + " " + TrailingComment;
        }
    }
}
