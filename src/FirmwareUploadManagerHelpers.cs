namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// Values shared by the upload manager and its uploaders.
    /// </summary>
    public static class FirmwareUploadManagerHelpers
    {
        /// <summary>
        /// Registration type of an OCA device.
        /// </summary>
        public const string REG_TYPE_OCA = "_oca._tcp.";

        /// <summary>
        /// Registration type of a secure OCA device.
        /// </summary>
        public const string REG_TYPE_OCA_SEC = "_ocasec._tcp.";

        /// <summary>
        /// Object number of the OCA network that the uploaders connect through.
        /// </summary>
        public const uint FWUT_OCA_NETWORK_ONO = 4096;
    }
}
