using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using Ixdalin.Omneo.FirmwareUploadTool.Upload;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Barista;
using Ixdalin.Omneo.HostInterface.Interfaces;
using Oca.Ocf;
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
        /// Takes the device offline.
        /// </summary>
        /// <returns>The number of sessions that were still open on it.</returns>
        public static int StopAndCountOpenSessions(StandInDevice device)
        {
            // The device's sessions are lost on this thread, while it goes offline.
            Thread thread = Thread.CurrentThread;
            int openSessions = 0;
            EventHandler<ConnectionLostEventArgs> count = (sender, e) => openSessions += (thread == Thread.CurrentThread) ? 1 : 0;
            OcaCommandHandlerController.Instance.ConnectionLost += count;
            device.Stop();
            OcaCommandHandlerController.Instance.ConnectionLost -= count;
            return openSessions;
        }

        /// <summary>
        /// Uploads data to the host until the uploader is done.
        /// </summary>
        /// <param name="stepPause">Pause between two steps, in milliseconds.</param>
        /// <returns>The statuses it reported, its last progress and its host name at the end.</returns>
        public (List<FirmwareUploadStatus> Statuses, double LastProgress, string HostName) Upload(string hostName, byte[] data, Action<BaristaFirmwareUploader, ProgressEventArgs> onProgress = null, int stepPause = 100)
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
                        onProgress(uploader, e);
                    }
                };
                while (uploader.ExecuteUploadStep())
                {
                    Thread.Sleep(stepPause);
                }
                return (statuses, lastProgress, uploader.HostOrIpAddress);
            }
        }
    }
}
