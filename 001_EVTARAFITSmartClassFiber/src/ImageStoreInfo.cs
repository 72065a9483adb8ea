using System.Globalization;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// How much a handset's image store holds (the IMGSTORE COUNT reply "groups,singles").
    /// </summary>
    public class ImageStoreInfo
    {
        private readonly int _groupCount;
        private readonly int _singleCount;

        /// <param name="groupCount">Stored groups.</param>
        /// <param name="singleCount">Stored single images.</param>
        public ImageStoreInfo(int groupCount, int singleCount)
        {
            _groupCount = groupCount;
            _singleCount = singleCount;
        }

        /// <summary>
        /// Groups and single images together: zero means there is nothing to import.
        /// </summary>
        public int FileCount
        {
            get { return _groupCount + _singleCount; }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} groups, {1} singles", _groupCount, _singleCount);
        }
    }
}
