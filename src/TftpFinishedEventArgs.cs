using System;
using System.Net;

namespace Ixdalin.Omneo.Helpers.Tftp
{
    /// <summary>
    /// End of a TFTP transfer session.
    /// </summary>
    public class TftpFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// How a session ended.
        /// </summary>
        public enum TftpFinishedState
        {
            DataCompleted,
            FileNotFound,
            Timeout,
            Aborted
        }

        public TftpFinishedEventArgs(IPAddress host, int port, string fileName, TftpFinishedState state)
        {
            Host = host;
            Port = port;
            FileName = fileName;
            State = state;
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
        /// The file that was asked for.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// How the session ended.
        /// </summary>
        public TftpFinishedState State { get; }
    }
}
