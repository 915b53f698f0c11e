/*
 * Declares how one firmware image is pushed to one device: the target's address, port and security
 * are set as properties, the image and its CRC go in through SetData, and ExecuteUploadStep
 * advances the upload one step.
 */
using System;
using System.Net;

using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload
{
    /// <summary>
    /// Uploads a firmware image to one device, one step at a time.
    /// </summary>
    public interface IFirmwareImageUploader : IDisposable
    {
        event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// Each progress value is in percent and carries the component type, host and port it
        /// belongs to.
        /// </summary>
        event EventHandler<ProgressEventArgs> UploadProgress;

        OcpComponent ComponentType { get; }

        int MaximumConcurrentUploads { get; }

        bool UseIpV6 { get; set; }

        string HostOrIpAddress { get; set; }

        int Port { get; set; }

        IPAddress LocalIPAddress { get; set; }

        bool Secure { get; set; }

        void SetData(byte[] data, int crc);

        bool ExecuteUploadStep();
    }
}
