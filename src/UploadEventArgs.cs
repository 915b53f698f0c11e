/*
 * Carries one status change of an upload, with the component, host or address, port and new
 * status, all set by the constructor and read-only afterwards.
 */
using System;

using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// A change of a firmware upload's status.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {
        public UploadEventArgs(OcpComponent componentType, string hostOrIpAddress, int port, FirmwareUploadStatus status)
        {
            ComponentType = componentType;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Status = status;
        }

        public OcpComponent ComponentType { get; }

        public string HostOrIpAddress { get; }

        public int Port { get; }

        public FirmwareUploadStatus Status { get; }
    }
}
