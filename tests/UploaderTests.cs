using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Omneo.FirmwareUploadTool.Upload;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Network;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;
using Oca.Ocp1;
using Stubs;
using Xunit;

namespace Tests
{
    public class UploaderTests
    {
        private static readonly FirmwareUploadStatus[] SUCCEEDED = { FirmwareUploadStatus.Confirmed, FirmwareUploadStatus.Success };
        /// <summary>
        /// Internal so that NoDataTests checks against the same sequence.
        /// </summary>
        internal static readonly FirmwareUploadStatus[] FAILED = { FirmwareUploadStatus.Confirmed, FirmwareUploadStatus.Failed };

        /// <summary>
        /// Seeding Random with the length gives the same bytes for the same length on every run.
        /// </summary>
        private static byte[] Image(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public async Task TwoDevicesAtOnceEachGetTheImage()
        {
            // 200 full 512-byte blocks followed by a short block of 77 bytes.
            byte[] data = Image(512 * 200 + 77);
            StandInDevice[] devices = { TestHost.StartDevice("mxe_"), TestHost.StartDevice("mxe_") };
            TestHost host = new TestHost();

            // Each upload runs on a pool thread with the same host object, so the two transfers
            // overlap.
            var uploads = await Task.WhenAll(devices.Select(device => Task.Run(() => host.Upload(device.HostName, data))));

            foreach (var upload in uploads)
            {
                Assert.Equal(SUCCEEDED, upload.Statuses);
                Assert.Equal(100.0, upload.LastProgress);
            }
            Assert.All(devices, device => Assert.Equal(data, device.Image));
        }

        [Fact]
        public void DeviceBackUnderAnotherNameIsFollowed()
        {
            StandInDevice device = TestHost.StartDevice("mxe_", "barista_");
            string hostNameAfterReset = device.HostNameAfterReset;

            var upload = new TestHost().Upload(device.HostName, Image(1000));

            Assert.Equal(SUCCEEDED, upload.Statuses);
            // StartDevice gives the after-reset name the same id as the first name, and the
            // uploader must end up holding that name with no session left open on the device.
            Assert.Equal(hostNameAfterReset, upload.HostName);
            Assert.Equal(0, TestHost.StopAndCountOpenSessions(device));
        }

        [Fact]
        public void ShutdownBeforeTheStepThatSeesTheTransferEndIsTaken()
        {
            // With 2 s between steps, the device's shutdown, 3 s after the pull, comes after the
            // step that subscribes and before the one that sees the transfer complete.
            StandInDevice device = TestHost.StartDevice("mxe_");

            var upload = new TestHost().Upload(device.HostName, Image(1000), stepPause: 2000);

            Assert.Equal(SUCCEEDED, upload.Statuses);
        }

        [Fact]
        public void UploaderDisposedMidTransferReleasesWhatItHeld()
        {
            StandInDevice device = TestHost.StartDevice("mxe_");
            TestHost host = new TestHost();

            // Disposing the uploader from its first progress event makes Upload throw
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => host.Upload(device.HostName, Image(512 * 200), (uploader, e) => uploader.Dispose()));
            // A second later the device has stored no image, and raising the failsafe event for it
            // must still leave no session open.
            Thread.Sleep(1000);

            Assert.Null(device.Image);
            host.RaiseFailsafe(device.HostName);
            Assert.Equal(0, TestHost.StopAndCountOpenSessions(device));
        }

        [Fact]
        public void FailsafeDeviceFails()
        {
            StandInDevice device = TestHost.StartDevice("mxe_");
            TestHost host = new TestHost();

            // The failsafe event is raised for the device at each progress report.
            var upload = host.Upload(device.HostName, Image(1000), (uploader, e) => host.RaiseFailsafe(device.HostName));

            Assert.Equal(FAILED, upload.Statuses);
        }

        [Fact]
        public void FirmwareManagerLockedByAnotherFails()
        {
            StandInDevice device = TestHost.StartDevice("mxe_");
            // Another session connects to the same device and locks its firmware manager first, so
            // the upload must fail and the device must pull no image.
            OcaSessionID other = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO,
                new Ocp1ConnectParameters(new OcaString(device.HostName), (OcaUint16)TestHost.PORT, SocketNetworkProtocolType.TCP, null, new OcaString(device.HostName), false, new OcaString("other")));
            Assert.Equal(OcaStatus.OK, new OcaFirmwareManagerProxy(other).Lock());

            var upload = new TestHost().Upload(device.HostName, Image(1000));

            Assert.Equal(FAILED, upload.Statuses);
            Assert.Null(device.Image);
        }
    }

    /// <summary>
    /// A class of its own, so that its connect retries run beside the other tests.
    /// </summary>
    public class NoDataTests
    {
        [Fact]
        public void EmptyImageFailsAfterConnectRetries()
        {
            StandInDevice device = TestHost.StartDevice("mxe_");

            var upload = new TestHost().Upload(device.HostName, new byte[0]);

            Assert.Equal(UploaderTests.FAILED, upload.Statuses);
        }
    }
}
