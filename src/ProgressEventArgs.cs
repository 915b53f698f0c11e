using System;

using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// A change of a firmware upload's progress.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(OcpComponent componentType, string hostOrIpAddress, int port, double progress)
        {
            ComponentType = componentType;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Progress = progress;
        }

        public OcpComponent ComponentType { get; }

        public string HostOrIpAddress { get; }

        public int Port { get; }

        /// <summary>
        /// Progress in percent.
        /// </summary>
        public double Progress { get; }
    }
}
