// Stand-in for a device, which cannot be had here. It is reached through the OCA stand-in in this
// process; on a firmware update it pulls the image with a real TFTP read (RFC 1350), then writes
// flash, shuts down, goes offline and comes back.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Oca.HostInterface.Interfaces;
using Oca.Occ.ControlClasses;
using Oca.Occ.DataTypes.EventSubscription;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;
using Oca.Ocp1;

namespace Stubs
{
    /// <summary>
    /// A device that takes firmware updates.
    /// </summary>
    public class StandInDevice
    {
        // Object number of the device manager
        internal const uint DEVICE_MANAGER_ONO = 1;

        // Silence that ends a TFTP read, in milliseconds
        private const int TFTP_TIME_OUT = 5000;

        // Time to write the image to flash before the shutdown, in milliseconds
        private const int FLASH_WRITE_TIME = 3000;

        // Time offline while resetting, in milliseconds
        private const int OFFLINE_TIME = 5000;

        public StandInDevice(string hostName, ushort port)
        {
            HostName = hostName;
            Port = port;
        }

        public string HostName { get; private set; }

        public ushort Port { get; }

        /// <summary>
        /// The name the device comes back under after a reset, when set.
        /// </summary>
        public string HostNameAfterReset { get; set; }

        /// <summary>
        /// The last image the device pulled.
        /// </summary>
        public byte[] Image { get; private set; }

        internal OcaDeviceState State { get; private set; }

        // Session that holds the firmware manager
        internal OcaSessionID LockHolder { get; set; }

        /// <summary>
        /// Brings the device online, Operational.
        /// </summary>
        public void Start()
        {
            State = OcaDeviceState.Operational;
            OcaCommandHandlerController.Instance.SetOnline(this);
        }

        /// <summary>
        /// Takes the device offline, closing its sessions.
        /// </summary>
        public void Stop()
        {
            OcaCommandHandlerController.Instance.SetOffline(this);
        }

        /// <summary>
        /// Starts the update on a thread of its own.
        /// </summary>
        internal void BeginUpdate(Ocp1NetworkAddress serverAddress, string fileName)
        {
            IPEndPoint server = new IPEndPoint(IPAddress.Parse(serverAddress.Address.Value), serverAddress.Port.Value);
            new Thread(() => Update(server, fileName)) { IsBackground = true }.Start();
        }

        private void Update(IPEndPoint server, string fileName)
        {
            byte[] image = Read(server, fileName);
            if (null == image)
            {
                OcfHostInterface.LogWarning("Device {0} could not read '{1}' from {2}", HostName, fileName, server);
                return;
            }
            Image = image;
            OcfHostInterface.LogInfo("Device {0} read {1} bytes of '{2}', writing flash", HostName, image.Length, fileName);
            Thread.Sleep(FLASH_WRITE_TIME);

            State = OcaDeviceState.Shutdown;
            OcaCommandHandlerController.Instance.Notify(this, new OcaEvent(DEVICE_MANAGER_ONO, OcaRootEventHandler.PropertyChangedEventID), State);
            Stop();
            Thread.Sleep(OFFLINE_TIME);

            if (null != HostNameAfterReset)
            {
                HostName = HostNameAfterReset;
            }
            Start();
            OcfHostInterface.LogInfo("Device {0} is back", HostName);
        }

        /// <summary>
        /// Reads a file from a TFTP server in octet mode.
        /// </summary>
        /// <returns>The file, or null after an ERROR packet or TFTP_TIME_OUT of silence.</returns>
        private static byte[] Read(IPEndPoint server, string fileName)
        {
            using (UdpClient client = new UdpClient(server.AddressFamily))
            using (MemoryStream file = new MemoryStream())
            {
                client.Client.ReceiveTimeout = TFTP_TIME_OUT;
                byte[] request = Encoding.ASCII.GetBytes("\0\u0001" + fileName + "\0octet\0");
                client.Send(request, request.Length, server);

                ushort expectedBlock = 1;
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] packet;
                    try
                    {
                        packet = client.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                        return null;
                    }
                    if ((packet.Length < 4) || (0 != packet[0]) || (3 != packet[1]))
                    {
                        return null;
                    }

                    // A block sent again is acknowledged again but kept once.
                    bool newBlock = (expectedBlock == (ushort)((packet[2] << 8) | packet[3]));
                    if (newBlock)
                    {
                        file.Write(packet, 4, packet.Length - 4);
                        expectedBlock++;
                    }
                    byte[] ack = { 0, 4, packet[2], packet[3] };
                    client.Send(ack, ack.Length, sender);
                    if (newBlock && (packet.Length < 4 + 512))
                    {
                        return file.ToArray();
                    }
                }
            }
        }
    }
}
