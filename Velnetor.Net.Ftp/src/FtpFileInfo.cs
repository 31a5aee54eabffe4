using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Velnetor.Net.Ftp
{
    /// <summary>
    /// Holds information about a directory or file.
    /// </summary>
    public class FtpFileInfo
    {
        private DateTime date = DateTime.MinValue;
        private FtpEntry type = FtpEntry.Unknown;
        private string name = null;
        private string source = null;
        private string group = null;
        private string owner = null;
        private long size = 0;

        /// <summary>
        /// Parses the line and returns an item specifying the file information.
        /// </summary>
        /// <param name="line">The line to parse.</param>
        /// <returns>The file information parsed.</returns>
        public static FtpFileInfo Parse(string line)
        {
            // One instance is shared by both attempts, so fields set by a failed Unix attempt,
            // such as date, stay in place when the DOS attempt runs next.
            FtpFileInfo item = new FtpFileInfo();

            // Unix layout is tried first, and a DOS line is used only when the Unix parse rejects
            // it.
            if (item.ParseUnixEntry(line))
            {
                return item;
            }
            else if (item.ParseDosEntry(line))
            {
                return item;
            }

            // Null means the line matched neither layout, for example a "total 12" header line.
            return null;
        }

        /// <summary>
        /// Parses the file long (/ls -l) in string and converts it to a long value.
        /// </summary>
        /// <param name="str">The string to covert.</param>
        /// <param name="val">The result in a long clas.</param>
        /// <returns>true if could convert it.</returns>
        private bool ParseLong(string str, ref long val)
        {
            // Only a FormatException is caught, so any other exception from the conversion reaches
            // the caller.
            try
            {
                val = Convert.ToInt64(str);
            }
            catch (FormatException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the date in <paramref name="str"/>.
        /// </summary>
        /// <param name="str">The string to encode the date.</param>
        /// <param name="format">The format to parse.</param>
        /// <param name="val">The DateTime object returned.</param>
        /// <returns>True if could parse.</returns>
        private bool ParseDate(string str, string format, ref DateTime val)
        {
            try
            {
                // Invariant culture keeps month names such as "Oct" parseable whatever the
                // machine's locale, and AllowWhiteSpaces accepts the doubled space in "Oct 13
                // 2001".
                val = DateTime.ParseExact(str, format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
            }
            catch (FormatException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Date on the file.
        /// </summary>
        public DateTime Date
        {
            get { return date; }
        }

        /// <summary>
        /// Type of the object.
        /// </summary>
        public FtpEntry Type
        {
            get { return type; }
        }

        /// <summary>
        /// Name of the file or directory.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Name of the source in a link.
        /// </summary>
        public string Source
        {
            get { return source; }
        }

        public string Group
        {
            get { return group; }
        }

        public string Owner
        {
            get { return owner; }
        }

        /// <summary>
        /// Size in bytes of the file.
        /// </summary>
        public long Size
        {
            get { return size; }
        }

        /// <summary>
        /// Parses a unix line.
        /// 
        /// dummy                   62 Oct 13  2001 bla.txt
        /// drwxr-xr-x    3 owner    100            4096 Jul 12 12:25 gdk
        /// </summary>
        /// <param name="line">The line to parse.</param>
        private bool ParseUnixEntry(string line)
        {
            // Groups are: 1 permission string, 2 owner, 3 group (may be empty), 4 size, 5 a fixed
            // 12-character date such as "Jul 12 12:25", 6 the rest as the name. The link count is
            // matched but not kept.
            Regex regex = new Regex(@"^([dl-][-rwxs]+)\s+\d+\s+(\S+)\s+(\S*)\s+(\d+)\s+(.{12})\s+(.*)");
            GroupCollection groups = regex.Match(line).Groups;
            if (groups.Count != 7) return false;

            // Recent entries show a time and no year, so the parsed date takes the current year.
            // Older entries show a year and get midnight.
            if (!ParseDate(groups[5].Value, "MMM d H:mm", ref date)) // This year.
            {
                if (!ParseDate(groups[5].Value, "MMM d yyyy", ref date)) // Older.
                {
                    return false;
                }
            }

            // Any other leading character leaves the type as Unknown.
            switch (groups[0].Value[0])
            {
                case 'd':
                    type = FtpEntry.Directory;
                    break;
                case 'l':
                    type = FtpEntry.Link;
                    break;
                case '-':
                    type = FtpEntry.File;
                    break;
            }

            if (!ParseLong(groups[4].Value, ref size)) return false;

            owner = groups[2].Value;
            group = groups[3].Value;

            name = groups[6].Value;

            // A link name such as "lib -> usr/lib" is split into name "lib" and source "usr/lib".
            // The first " -> " found marks the split.
            int index = name.IndexOf(" -> ");
            if (index >= 0)
            {
                source = name.Substring(index + 4);
                name = name.Substring(0, index);
            }

            return true;
        }

        /// <summary>
        /// Parses a line from a /ls to a ms-dos server.
        /// 
        /// 03-06-20  12:03PM       <DIR>          SysReserved
        /// 10-01-01  08:23AM                   87 welcome.htm
        /// </summary>
        /// <param name="line">The line to parse</param>
        private bool ParseDosEntry(string line)
        {
            // Groups are: 1 date and time such as "03-06-20  12:03PM", 2 either "<DIR>" or a size,
            // 3 the name, which may contain spaces.
            Regex regex = new Regex(@"^(\S+\s+\S+)\s+(\S+)\s+(.*)");
            GroupCollection groups = regex.Match(line).Groups;
            if (groups.Count != 4) return false;

            // The year has two digits, and the AM/PM suffix follows the minutes with no space.
            if (!ParseDate(groups[1].Value, "MM-dd-yy hh:mmtt", ref date)) return false;

            if (groups[2].Value != "<DIR>")
            {
                type = FtpEntry.File;
                if (!ParseLong(groups[2].Value, ref size)) return false;
            }
            else
            {
                // Directories keep a size of 0.
                type = FtpEntry.Directory;
            }

            name = groups[3].Value;

            return true;
        }
    }
}
