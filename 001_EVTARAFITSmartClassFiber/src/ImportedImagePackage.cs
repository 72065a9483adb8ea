namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Everything the device sends for one inspection, whether run now (TestFiber), imported from
    /// a handset's image store (ImportGet) or read from a connector test: images, feature maps,
    /// the XML report, metadata and linked power meter data.
    /// </summary>
    public class ImportedImagePackage
    {
        public ImportedImagePackage()
        {
            ImportStatus = SmartFiberFileStatus.Success;
            LowMagResult = new ImportedImageResult();
            HighMagResult = new ImportedImageResult();
        }

        /// <summary>
        /// The result code of the test (TST reply); Success when it passed analysis.
        /// </summary>
        public TestErrorCode TestErrorCode { get; set; }

        /// <summary>
        /// Power meter data stored with the image, or null.
        /// </summary>
        public StoredOPMData LinkedOPMData { get; set; }

        /// <summary>
        /// The metadata file stored with the image, as the device sent it, or null.
        /// </summary>
        public SmartFiberFile RawMetadata { get; set; }

        /// <summary>
        /// The inspection report, or null when the device sent none.
        /// </summary>
        public string TestResultXML { get; set; }

        /// <summary>
        /// Success, or InternalError when the device refused to send the stored image.
        /// </summary>
        public SmartFiberFileStatus ImportStatus { get; set; }

        /// <summary>
        /// The image of a package that holds a single image without overlay; null otherwise.
        /// </summary>
        public VideoImage SingleImage { get; set; }

        public ImportedImageResult LowMagResult { get; private set; }

        public ImportedImageResult HighMagResult { get; private set; }

        public VideoImage LowMagImage
        {
            get { return LowMagResult.Image; }
        }

        public VideoImage HighMagImage
        {
            get { return HighMagResult.Image; }
        }
    }
}
