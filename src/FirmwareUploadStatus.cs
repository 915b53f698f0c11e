namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// Status of a firmware upload.
    /// </summary>
    public enum FirmwareUploadStatus
    {
        Confirmed,
        Failed,
        Success
    }
}
