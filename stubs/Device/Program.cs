using System;
using System.Net;
using System.Net.Sockets;
using RallaRia.Core.Messaging.Mfm.Server;

namespace Device
{
    /// <summary>
    /// Stand-in for a display on the network, for the lab tests that tests/run starts in its own
    /// network namespace. It runs the library's upload server on the port, printing each received
    /// file name, and answers every discovery datagram (0x18 0x37) on that UDP port with a
    /// 40-byte reply to its sender. It runs until it is ended.
    /// Usage: Device.exe PORT
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            MfmSyncServer server = MfmSyncServer.CreateUploadServer((sender, name) => Console.WriteLine("received {0}", name), port, null);
            server.Start();
            using (var udp = new UdpClient(port))
            {
                Console.WriteLine("device listening on port {0}", port);
                while (true)
                {
                    var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref remoteEndPoint);
                    if (request.Length == 2 && request[0] == 0x18 && request[1] == 0x37)
                    {
                        udp.Send(new byte[40], 40, remoteEndPoint);
                    }
                }
            }
        }
    }
}
