using System;
using System.Net;

namespace Ixdalin.Omneo.Helpers.Tftp
{
    /// <summary>
    /// Progress of a TFTP transfer session.
    /// </summary>
    public class TftpProgressEventArgs : EventArgs
    {
        public TftpProgressEventArgs(IPAddress host, int port, string fileName, double progress)
        {
            Host = host;
            Port = port;
            FileName = fileName;
            Progress = progress;
        }

        /// <summary>
        /// The client's address.
        /// </summary>
        public IPAddress Host { get; }

        /// <summary>
        /// The client's port.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// The file being transferred.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The acknowledged share of the file, in percent.
        /// </summary>
        public double Progress { get; }
    }
}
