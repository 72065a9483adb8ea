namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// One magnification of an imported inspection: the still image and its feature map.
    /// </summary>
    public class ImportedImageResult
    {
        public VideoImage Image { get; set; }

        /// <summary>
        /// The defects found, drawn over the image; null when the device sent none.
        /// </summary>
        public VideoImage FeatureMap { get; set; }
    }
}
