using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using Ixdalin.Omneo.FirmwareUploadTool.Upload;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Barista;
using Ixdalin.Omneo.HostInterface.Interfaces;
using Stubs;

namespace Tests
{
    /// <summary>
    /// The host's part, as the firmware upload tool does it: its upload manager, and a run of one
    /// uploader to the end.
    /// </summary>
    class TestHost : IFirmwareUploadManager
    {
        public const ushort PORT = 65000;

        public string PskIdentity
        {
            get
            {
                return OmneoHostInterface.DefaultPskIdentity;
            }
        }

        public event EventHandler<DiscoveredDeviceEventArgs> FailsafeDeviceDiscovered;

        public string GetDeviceRegistrationType(string hostName)
        {
            return FirmwareUploadManagerHelpers.REG_TYPE_OCA;
        }

        public string GetDeviceDomainName(string hostName)
        {
            return "local.";
        }

        public ushort GetDevicePort(string hostName)
        {
            return PORT;
        }

        public object GetServiceBrowser(string registrationType, string domainName)
        {
            return null;
        }

        public void ReconfirmService(string hostName, string registrationType, string domainName)
        {
        }

        public void RaiseFailsafe(string hostName)
        {
            if (null != FailsafeDeviceDiscovered)
            {
                FailsafeDeviceDiscovered(this, new DiscoveredDeviceEventArgs(hostName, true));
            }
        }

        /// <summary>
        /// Starts a device with a name of its own, so that tests can run side by side.
        /// </summary>
        public static StandInDevice StartDevice(string prefix, string prefixAfterReset = null)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            StandInDevice device = new StandInDevice(prefix + id, PORT);
            device.HostNameAfterReset = (null != prefixAfterReset) ? prefixAfterReset + id : null;
            device.Start();
            return device;
        }

        /// <summary>
        /// Uploads data to the host until the uploader is done.
        /// </summary>
        /// <returns>The statuses it reported, its last progress and its host name at the end.</returns>
        public (List<FirmwareUploadStatus> Statuses, double LastProgress, string HostName) Upload(string hostName, byte[] data, Action<ProgressEventArgs> onProgress = null)
        {
            List<FirmwareUploadStatus> statuses = new List<FirmwareUploadStatus>();
            double lastProgress = -1.0;
            using (BaristaFirmwareUploader uploader = new BaristaFirmwareUploader())
            {
                uploader.HostOrIpAddress = hostName;
                uploader.Port = PORT;
                uploader.LocalIPAddress = IPAddress.Loopback;
                uploader.SetData(data, 0);
                uploader.SetFirmwareUploadManager(this);
                uploader.UploadStatus += (sender, e) => statuses.Add(e.Status);
                uploader.UploadProgress += (sender, e) =>
                {
                    lastProgress = e.Progress;
                    if (null != onProgress)
                    {
                        onProgress(e);
                    }
                };
                while (uploader.ExecuteUploadStep())
                {
                    Thread.Sleep(100);
                }
                return (statuses, lastProgress, uploader.HostOrIpAddress);
            }
        }
    }
}
