using System;

namespace Ixdalin.Omneo.HostInterface.Interfaces
{
    /// <summary>
    /// A device that discovery has found or lost.
    /// </summary>
    public class DiscoveredDeviceEventArgs : EventArgs
    {
        public DiscoveredDeviceEventArgs(string hostName, bool added)
        {
            HostName = hostName;
            Added = added;
        }

        /// <summary>
        /// True when the device was found, false when it was lost.
        /// </summary>
        public bool Added { get; }

        public string HostName { get; }
    }
}
