/*
 * Answers an uploader's questions about a device with fixed values whatever the host name: the OCA
 * registration type, the "local." domain and the single port given at construction. It returns no
 * service browser, only prints reconfirmation requests to the console, and keeps no failsafe
 * discovery handlers.
 */
using System;

using Ixdalin.Omneo.FirmwareUploadTool.Upload;
using Ixdalin.Omneo.HostInterface.Interfaces;

namespace Example
{
    /// <summary>
    /// The host's upload manager, for devices that all answer on one port.
    /// </summary>
    class ExampleUploadManager : IFirmwareUploadManager
    {
        private ushort m_port;

        /// <summary>
        /// The port given here is what GetDevicePort returns for every host name, so it must be the
        /// port all devices answer on.
        /// </summary>
        public ExampleUploadManager(ushort port)
        {
            m_port = port;
        }

        public string PskIdentity
        {
            get
            {
                return OmneoHostInterface.DefaultPskIdentity;
            }
        }

        /// <summary>
        /// The example's devices are never found in failsafe, so nothing is raised.
        /// </summary>
        public event EventHandler<DiscoveredDeviceEventArgs> FailsafeDeviceDiscovered
        {
            add
            {
            }
            remove
            {
            }
        }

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
            return m_port;
        }

        public object GetServiceBrowser(string registrationType, string domainName)
        {
            // No browser is offered, so callers of this method get null.
            return null;
        }

        public void ReconfirmService(string hostName, string registrationType, string domainName)
        {
            Console.WriteLine("Reconfirm {0} ({1}{2})", hostName, registrationType, domainName);
        }
    }
}
