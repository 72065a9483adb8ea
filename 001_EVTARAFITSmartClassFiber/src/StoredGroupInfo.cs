using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// A group of images in a handset's image store, as listed in the group directory file
    /// (file type 0x47, sent for ImportGroupDirectory).
    /// </summary>
    /// <remarks>
    /// The group directory file is UTF-8 text with one group a line (lines end with CR, LF or
    /// both): the group's handle, then its name in double quotes, e.g. <c>G3 "Panel 12"</c>.
    /// Blank lines are skipped; a line without a name gives an empty name.
    /// </remarks>
    public class StoredGroupInfo
    {
        /// <summary>
        /// A token of a directory line: a run of characters that are neither quotes nor
        /// whitespace, or a quoted text (which may be empty or hold spaces).
        /// </summary>
        private static readonly Regex TokenRegex = new Regex("(?<token>[^\"\\s]+)|\"(?<token>[^\"]*)\"");

        public StoredGroupInfo(string handle, string name)
        {
            Handle = handle;
            Name = name;
        }

        /// <summary>
        /// The group's handle on the device.
        /// </summary>
        public string Handle { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Reads a group directory file; the result is keyed by handle (a handle listed twice
        /// keeps its last line).
        /// </summary>
        public static Dictionary<string, StoredGroupInfo> ParseFile(byte[] data)
        {
            var groups = new Dictionary<string, StoredGroupInfo>();
            foreach (string[] tokens in ReadLines(data))
            {
                string name = tokens.Length > 1 ? tokens[1] : String.Empty;
                groups[tokens[0]] = new StoredGroupInfo(tokens[0], name);
            }
            return groups;
        }

        /// <summary>
        /// The tokens of each line of a directory file that holds any (quotes stripped).
        /// </summary>
        internal static IEnumerable<string[]> ReadLines(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                MatchCollection matches = TokenRegex.Matches(line);
                if (matches.Count == 0)
                    continue;

                var tokens = new string[matches.Count];
                for (int i = 0; i < matches.Count; i++)
                    tokens[i] = matches[i].Groups["token"].Value;
                yield return tokens;
            }
        }
    }
}
