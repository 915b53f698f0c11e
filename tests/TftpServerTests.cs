/*
 * Drives TftpServer on loopback with a UdpClient that builds TFTP packets by hand, and checks the
 * replies byte by byte along with the SessionProgress and SessionFinished events. The constructor
 * gives each test its own server and client, and Dispose removes them. Request sends a read
 * request and returns the first reply, and Finished waits for the state of the session that ended.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Ixdalin.Omneo.Helpers.Tftp;
using Xunit;

namespace Tests
{
    public class TftpServerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Request reads it back from LocalEndPoint.
        /// </summary>
        private TftpServer m_server = new TftpServer(IPAddress.Loopback, 0);
        private UdpClient m_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private ConcurrentQueue<double> m_progress = new ConcurrentQueue<double>();
        /// <summary>
        /// Finished takes from this collection with a 10 s limit, so a test waits for the session's
        /// end rather than racing it.
        /// </summary>
        private BlockingCollection<TftpFinishedEventArgs.TftpFinishedState> m_finished = new BlockingCollection<TftpFinishedEventArgs.TftpFinishedState>();

        public TftpServerTests()
        {
            m_server.SessionProgress += (sender, e) => m_progress.Enqueue(e.Progress);
            m_server.SessionFinished += (sender, e) => m_finished.Add(e.State);
            m_server.Initialize(10, 25);
            // If no reply comes within 3 s, Receive throws and the test fails instead of hanging.
            m_client.Client.ReceiveTimeout = 3000;
        }

        public void Dispose()
        {
            m_server.Teardown();
            m_client.Close();
        }

        /// <summary>
        /// Lays out an RFC 1350 read request: opcode 1, the name, a zero byte, the mode octet and a
        /// zero byte. The returned sender is where the reply came from, and the acks go there.
        /// </summary>
        private byte[] Request(string fileName, out IPEndPoint sender)
        {
            byte[] request = Encoding.ASCII.GetBytes("\0\u0001" + fileName + "\0octet\0");
            m_client.Send(request, request.Length, m_server.LocalEndPoint);
            sender = null;
            return m_client.Receive(ref sender);
        }

        private TftpFinishedEventArgs.TftpFinishedState Finished()
        {
            TftpFinishedEventArgs.TftpFinishedState state;
            Assert.True(m_finished.TryTake(out state, 10000));
            return state;
        }

        [Fact]
        public void UnknownNameGetsErrorAndNextRequestIsServed()
        {
            m_server.AddData("small.ub", new byte[] { 1, 2, 3 });
            IPEndPoint sender;

            // Opcode 5 is ERROR and code 1 is file not found. The upper-case name still gets all
            // three bytes in data block 1.
            Assert.Equal(new byte[] { 0, 5, 0, 1 }, Request("missing.ub", out sender).Take(4));
            Assert.Equal(TftpFinishedEventArgs.TftpFinishedState.FileNotFound, Finished());
            Assert.Equal(new byte[] { 0, 3, 0, 1, 1, 2, 3 }, Request("SMALL.UB", out sender));
        }

        [Fact]
        public void WholeBlocksEndWithEmptyBlock()
        {
            byte[] data = new byte[512 * 8];
            new Random(1).NextBytes(data);
            m_server.AddData("image.ub", data);
            IPEndPoint sender;
            byte[] packet = Request("image.ub", out sender);
            byte[] received = new byte[0];

            // Eight full 512-byte blocks leave no short block, so block 9 arrives empty and marks
            // the end. Each block is acked before the next one is read.
            for (int block = 1; block <= 9; block++)
            {
                Assert.Equal(new byte[] { 0, 3, 0, (byte)block }, packet.Take(4));
                received = received.Concat(packet.Skip(4)).ToArray();
                byte[] ack = { 0, 4, 0, (byte)block };
                m_client.Send(ack, ack.Length, sender);
                if (block < 9)
                {
                    packet = m_client.Receive(ref sender);
                }
            }

            Assert.Equal(4, packet.Length);
            Assert.Equal(data, received);
            Assert.Equal(TftpFinishedEventArgs.TftpFinishedState.DataCompleted, Finished());
            Assert.Equal(new[] { 0.0, 25.0, 50.0, 75.0, 100.0 }, m_progress);
        }

        [Fact]
        public void UnacknowledgedBlockIsSentAgainThenTimesOut()
        {
            m_server.AddData("image.ub", new byte[600]);
            IPEndPoint sender;
            byte[] first = Request("image.ub", out sender);

            // The first block is never acked, so the same packet arrives again before the session
            // ends with Timeout.
            Assert.Equal(first, m_client.Receive(ref sender));
            Assert.Equal(TftpFinishedEventArgs.TftpFinishedState.Timeout, Finished());
        }
    }
}
