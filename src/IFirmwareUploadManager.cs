using System;

using Ixdalin.Omneo.HostInterface.Interfaces;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// What the host tells its uploaders about the discovered devices; the host implements it.
    /// </summary>
    public interface IFirmwareUploadManager
    {
        string PskIdentity { get; }

        string GetDeviceRegistrationType(string hostName);

        string GetDeviceDomainName(string hostName);

        ushort GetDevicePort(string hostName);

        object GetServiceBrowser(string registrationType, string domainName);

        void ReconfirmService(string hostName, string registrationType, string domainName);

        event EventHandler<DiscoveredDeviceEventArgs> FailsafeDeviceDiscovered;
    }
}
