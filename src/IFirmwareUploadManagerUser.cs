namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// An uploader that is handed the host's upload manager.
    /// </summary>
    public interface IFirmwareUploadManagerUser
    {
        void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager);
    }
}
