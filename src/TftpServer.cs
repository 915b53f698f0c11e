using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixdalin.Omneo.Helpers.Tftp
{
    /// <summary>
    /// Read-only TFTP server (RFC 1350). It serves the registered files, each read request in a
    /// session on a port of its own.
    /// </summary>
    public class TftpServer
    {
        // Size of a full DATA block
        private const int BLOCK_SIZE = 512;

        // Time to wait for an ACK before a block is sent again, in milliseconds
        private const int RETRY_TIME_OUT = 1000;

        // Number of times a block is sent before the session times out
        private const int MAXIMUM_TRIES = 5;

        // Opcodes
        private const ushort OPCODE_RRQ = 1;
        private const ushort OPCODE_DATA = 3;
        private const ushort OPCODE_ACK = 4;
        private const ushort OPCODE_ERROR = 5;

        // Error codes
        private const ushort ERROR_NOT_DEFINED = 0;
        private const ushort ERROR_FILE_NOT_FOUND = 1;
        private const ushort ERROR_ILLEGAL_OPERATION = 4;

        private IPAddress m_localAddress;
        private int m_port;
        private int m_maximumNumberHandlers;
        private byte m_progressInterval;

        // Socket that takes the requests
        private UdpClient m_socket;
        private bool m_tornDown;

        // Registered files by name, matched without regard to case
        private Dictionary<string, byte[]> m_files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // Sockets of the running sessions
        private List<UdpClient> m_sessionSockets = new List<UdpClient>();
        private object m_locker = new object();

        /// <summary>
        /// Raised at a read request, each time the acknowledged share passes another progress
        /// interval, and at the last ACK.
        /// </summary>
        public event EventHandler<TftpProgressEventArgs> SessionProgress;

        /// <summary>
        /// Raised when a session ends, or a request names no registered file.
        /// </summary>
        public event EventHandler<TftpFinishedEventArgs> SessionFinished;

        /// <summary>
        /// Stores the address and port to bind; Initialize binds them.
        /// </summary>
        public TftpServer(IPAddress localAddress, int port)
        {
            m_localAddress = localAddress;
            m_port = port;
        }

        /// <summary>
        /// The bound endpoint; null before Initialize.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// Binds the server and starts serving.
        /// </summary>
        /// <param name="maximumNumberHandlers">Number of sessions that may run at once.</param>
        /// <param name="progressInterval">Percent between two progress events.</param>
        public void Initialize(int maximumNumberHandlers, byte progressInterval)
        {
            if (maximumNumberHandlers < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumNumberHandlers));
            }
            if ((progressInterval < 1) || (progressInterval > 100))
            {
                throw new ArgumentOutOfRangeException(nameof(progressInterval));
            }

            m_maximumNumberHandlers = maximumNumberHandlers;
            m_progressInterval = progressInterval;
            m_socket = new UdpClient(new IPEndPoint(m_localAddress, m_port));
            LocalEndPoint = (IPEndPoint)m_socket.Client.LocalEndPoint;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops the server and its sessions.
        /// </summary>
        public void Teardown()
        {
            lock (m_locker)
            {
                m_tornDown = true;
                if (null != m_socket)
                {
                    m_socket.Close();
                }
                foreach (UdpClient socket in m_sessionSockets)
                {
                    socket.Close();
                }
                m_sessionSockets.Clear();
            }
        }

        /// <summary>
        /// Registers a file.
        /// </summary>
        /// <returns>False when the name is taken.</returns>
        public bool AddData(string fileName, byte[] data)
        {
            lock (m_locker)
            {
                return m_files.TryAdd(fileName, data);
            }
        }

        /// <summary>
        /// Drops a registered file.
        /// </summary>
        public void RemoveData(string fileName)
        {
            lock (m_locker)
            {
                m_files.Remove(fileName);
            }
        }

        /// <summary>
        /// Takes requests until the server is torn down.
        /// </summary>
        private void Serve()
        {
            while (!m_tornDown)
            {
                try
                {
                    IPEndPoint client = null;
                    byte[] request = m_socket.Receive(ref client);
                    HandleRequest(request, client);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Answers a request: a read request for a registered file starts a session.
        /// </summary>
        private void HandleRequest(byte[] request, IPEndPoint client)
        {
            int end = ((request.Length > 2) && (OPCODE_RRQ == BinaryPrimitives.ReadUInt16BigEndian(request))) ? Array.IndexOf(request, (byte)0, 2) : -1;
            if (end < 0)
            {
                SendError(m_socket, client, ERROR_ILLEGAL_OPERATION, "Illegal TFTP operation");
                return;
            }

            // The mode and any options that follow the name are ignored: the file goes as octets.
            string fileName = Encoding.ASCII.GetString(request, 2, end - 2);
            byte[] data;
            UdpClient socket = null;
            lock (m_locker)
            {
                if (m_files.TryGetValue(fileName, out data) && (m_sessionSockets.Count < m_maximumNumberHandlers))
                {
                    // Set here, under the lock: once Teardown has closed the socket, it has no Client.
                    socket = new UdpClient(new IPEndPoint(m_localAddress, 0));
                    socket.Client.ReceiveTimeout = RETRY_TIME_OUT;
                    m_sessionSockets.Add(socket);
                }
            }

            if (null == data)
            {
                SendError(m_socket, client, ERROR_FILE_NOT_FOUND, "File not found");
                OnSessionFinished(client, fileName, TftpFinishedEventArgs.TftpFinishedState.FileNotFound);
            }
            else if (null == socket)
            {
                SendError(m_socket, client, ERROR_NOT_DEFINED, "Too many sessions");
            }
            else
            {
                new Thread(() => RunSession(socket, client, fileName, data)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Sends the file to the client block by block, each block again until it is acknowledged.
        /// </summary>
        private void RunSession(UdpClient socket, IPEndPoint client, string fileName, byte[] data)
        {
            TftpFinishedEventArgs.TftpFinishedState state = TftpFinishedEventArgs.TftpFinishedState.Timeout;

            // The last block is shorter than BLOCK_SIZE, and empty for a whole number of blocks.
            int blocks = data.Length / BLOCK_SIZE + 1;
            int block = 1;
            int tries = 1;
            int progressSteps = 0;

            OnSessionProgress(client, fileName, 0.0);
            try
            {
                byte[] packet = DataPacket(data, block);
                socket.Send(packet, packet.Length, client);
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] reply;
                    try
                    {
                        reply = socket.Receive(ref sender);
                    }
                    catch (SocketException e) when (SocketError.TimedOut == e.SocketErrorCode)
                    {
                        if (MAXIMUM_TRIES == tries)
                        {
                            break;
                        }
                        tries++;
                        socket.Send(packet, packet.Length, client);
                        continue;
                    }

                    if (!client.Equals(sender) || (reply.Length < 4))
                    {
                        continue;
                    }
                    ushort opcode = BinaryPrimitives.ReadUInt16BigEndian(reply);
                    if (OPCODE_ERROR == opcode)
                    {
                        state = TftpFinishedEventArgs.TftpFinishedState.Aborted;
                        break;
                    }
                    // Duplicate ACKs, of blocks already acknowledged, are ignored.
                    if ((OPCODE_ACK != opcode) || ((ushort)block != BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2))))
                    {
                        continue;
                    }

                    if (blocks == block)
                    {
                        OnSessionProgress(client, fileName, 100.0);
                        state = TftpFinishedEventArgs.TftpFinishedState.DataCompleted;
                        break;
                    }

                    int steps = (int)(block * 100.0 / blocks / m_progressInterval);
                    if (steps > progressSteps)
                    {
                        progressSteps = steps;
                        OnSessionProgress(client, fileName, steps * m_progressInterval);
                    }

                    block++;
                    tries = 1;
                    packet = DataPacket(data, block);
                    socket.Send(packet, packet.Length, client);
                }
            }
            catch (SocketException)
            {
                state = TftpFinishedEventArgs.TftpFinishedState.Aborted;
            }
            catch (ObjectDisposedException)
            {
                state = TftpFinishedEventArgs.TftpFinishedState.Aborted;
            }
            finally
            {
                lock (m_locker)
                {
                    m_sessionSockets.Remove(socket);
                }
                socket.Close();
            }
            OnSessionFinished(client, fileName, state);
        }

        /// <summary>
        /// Builds the DATA packet of a block; block numbers start at 1 and wrap after 65535.
        /// </summary>
        private static byte[] DataPacket(byte[] data, int block)
        {
            int offset = (block - 1) * BLOCK_SIZE;
            int length = Math.Min(BLOCK_SIZE, data.Length - offset);
            byte[] packet = new byte[4 + length];
            BinaryPrimitives.WriteUInt16BigEndian(packet, OPCODE_DATA);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)block);
            Array.Copy(data, offset, packet, 4, length);
            return packet;
        }

        /// <summary>
        /// Sends an ERROR packet.
        /// </summary>
        private static void SendError(UdpClient socket, IPEndPoint client, ushort code, string message)
        {
            byte[] packet = new byte[5 + message.Length];
            BinaryPrimitives.WriteUInt16BigEndian(packet, OPCODE_ERROR);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), code);
            Encoding.ASCII.GetBytes(message, 0, message.Length, packet, 4);
            socket.Send(packet, packet.Length, client);
        }

        private void OnSessionProgress(IPEndPoint client, string fileName, double progress)
        {
            if (null != SessionProgress)
            {
                SessionProgress(this, new TftpProgressEventArgs(client.Address, client.Port, fileName, progress));
            }
        }

        private void OnSessionFinished(IPEndPoint client, string fileName, TftpFinishedEventArgs.TftpFinishedState state)
        {
            if (null != SessionFinished)
            {
                SessionFinished(this, new TftpFinishedEventArgs(client.Address, client.Port, fileName, state));
            }
        }
    }
}
