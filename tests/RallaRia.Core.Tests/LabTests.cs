/*
 * Runs the client's broadcast discovery and the TCP subnet scan against a device at a fixed
 * address, on the port named by RALLARIA_DEVICE_PORT. Discovery on the device's port must connect
 * to that address, upload and report the device's identity. Discovery on the next port must fail
 * with NoAddressFoundError. The scan must reach the device, and the list of usable local addresses
 * must cover the subnet.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Errors;
using RallaRia.Core.Network;
using Xunit;

namespace RallaRia.Core.Tests
{
    /// <summary>
    /// Device discovery and subnet scan, run only inside the network namespaces that tests/run
    /// makes, against the device stand-in in stubs/Device.
    /// </summary>
    public class LabTests
    {
        /// <summary>
        /// The fixed address of the device in the test network.
        /// </summary>
        private static readonly IPAddress DeviceAddress = IPAddress.Parse("10.231.7.2");

        [Fact]
        public void BroadcastDiscoveryConnectsToTheDeviceAndUploads()
        {
            int port = DevicePort();
            string path = MfmSyncTests.WriteTempFile(new byte[] { 1, 2, 3 });
            using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
            {
                client.ConnectWithBroadcastDiscovery(port, 3000);
                Assert.True(client.IsConnected);
                Assert.Equal(new IPEndPoint(DeviceAddress, port), client.EndPoint);
                client.Upload(new[] { path }, (percent, name) => { });
                // Identity is checked only after the upload, where the client has received it from
                // the device.
                Assert.Equal("Android:SAMSUNG;SGH-T999;4.1.2:90:18:7C:91:D0:47", client.Identity);
            }

            using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
            {
                // The device does not listen on the next port, so discovery ends without an
                // address.
                var e = Assert.Throws<MfmSyncException>(() => client.ConnectWithBroadcastDiscovery(port + 1, 1000));
                Assert.Equal(ErrorId.NoAddressFoundError, e.ErrorInfo.Id);
            }
        }

        [Fact]
        public void SubnetScanConnectsToTheDevice()
        {
            int port = DevicePort();
            using (Socket socket = TcpUtil.Connect(port, 20000, 500))
            {
                Assert.Equal(new IPEndPoint(DeviceAddress, port), socket.RemoteEndPoint);
            }

            var addresses = TcpUtil.GetUsableLocalIpAddresses(IPAddress.Parse("10.231.7.1"), IPAddress.Parse("255.255.255.0")).ToList();
            Assert.Equal(IPAddress.Parse("10.231.7.1"), addresses[0]);
            Assert.Contains(IPAddress.Parse("10.231.7.254"), addresses);
        }

        private static int DevicePort()
        {
            string port = Environment.GetEnvironmentVariable("RALLARIA_DEVICE_PORT");
            // The assertion message explains an unset variable, which int.Parse alone would report
            // only as a null argument.
            Assert.True(port != null, "RALLARIA_DEVICE_PORT is not set: the lab tests run only through tests/run");
            return int.Parse(port);
        }
    }
}
