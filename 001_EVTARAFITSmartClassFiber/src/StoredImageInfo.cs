using System.Collections.Generic;
using System.Globalization;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// An image in a handset's image store, as listed in the image directory file (file type
    /// 0x44, sent for ImportDirectory). Its Handle is what ImportImage and ImportDelete take.
    /// </summary>
    /// <remarks>
    /// The image directory file is UTF-8 text with one image a line (lines end with CR, LF or
    /// both): the image's handle, the handle of its group or <c>-</c> when it is in none, its
    /// <see cref="StoredImageType"/> as a decimal number, and its name in double quotes, e.g.
    /// <c>I17 G3 2 "Fiber 4"</c>. Blank lines are skipped, and so are lines with fewer than
    /// four tokens or a type that is not a number.
    /// </remarks>
    public class StoredImageInfo
    {
        private const string NoGroup = "-";

        public StoredImageInfo(string handle, StoredGroupInfo group, StoredImageType type, string name)
        {
            Handle = handle;
            Group = group;
            Type = type;
            Name = name;
        }

        /// <summary>
        /// The image's handle on the device.
        /// </summary>
        public string Handle { get; private set; }

        /// <summary>
        /// The group the image belongs to, or null when it is in none or its group is not listed.
        /// </summary>
        public StoredGroupInfo Group { get; private set; }

        public StoredImageType Type { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Reads an image directory file, in the file's order; each image is linked to its entry
        /// in <paramref name="groupInfos"/> (from <see cref="StoredGroupInfo.ParseFile"/>).
        /// </summary>
        public static List<StoredImageInfo> ParseFile(byte[] data, Dictionary<string, StoredGroupInfo> groupInfos)
        {
            var images = new List<StoredImageInfo>();
            foreach (string[] tokens in StoredGroupInfo.ReadLines(data))
            {
                int type;
                if (tokens.Length < 4
                    || !int.TryParse(tokens[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out type))
                    continue;

                StoredGroupInfo group = null;
                if (tokens[1] != NoGroup && groupInfos != null)
                    groupInfos.TryGetValue(tokens[1], out group);

                images.Add(new StoredImageInfo(tokens[0], group, (StoredImageType)type, tokens[3]));
            }
            return images;
        }
    }
}
