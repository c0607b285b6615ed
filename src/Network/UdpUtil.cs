/*
 * Finds a host on the local broadcast network over UDP. FindListener binds a broadcast-enabled
 * socket to the port on all interfaces, starts an asynchronous receive, and sends a fixed two-byte
 * probe up to eleven times, sleeping a tenth of the timeout between sends. The receive callback
 * accepts the first 40-byte datagram from an address that is not one of this host's IPv4
 * addresses, and stores its sender in the shared UdpState; any other datagram re-arms the receive.
 * Closing the socket in FindListener ends any pending receive.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.Network
{
    public class UdpUtil
    {
        public static IPAddress FindListener(int port, int timeout)
        {
            var state = new UdpState { Port = port };
            try
            {
                CreateSocket(ref state);
                ListenForBroadcastResponse(state);
                BroadcastMessage(ref state, new byte[] { 0x18, 0x37 });

                // With a timeout of 1000 the loop sleeps 100 ms per pass, so it gives up after
                // about one second.
                for (int i = 0; i < 10; i++)
                {
                    if (state.Address != null)
                    {
                        break;
                    }
                    BroadcastMessage(ref state, new byte[] { 0x18, 0x37 });
                    Thread.Sleep(timeout / 10);
                }

                // This is null when no accepted reply arrived.
                return state.Address;
            }
            finally
            {
                if (state.Socket != null)
                {
                    if (state.Socket.Connected)
                    {
                        state.Socket.Disconnect(false);
                    }
                    // Closing makes the pending receive complete with ObjectDisposedException,
                    // which MessageReceived catches.
                    state.Socket.Close();
                }
            }
        }

        public static void CreateSocket(ref UdpState state)
        {
            // The endpoint is first the bind address and is then reused as the slot that each
            // receive fills with the sender.
            state.RemoteEndPoint = new IPEndPoint(IPAddress.Any, state.Port);

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.EnableBroadcast = true;
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            // Stored before Bind, so a port already in use still leaves the socket to be closed.
            state.Socket = socket;
            socket.Bind(state.RemoteEndPoint);
        }

        public static void BroadcastMessage(ref UdpState state, byte[] message)
        {
            var broadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, state.Port);

            state.Socket.SendTo(message, broadcastEndpoint);
        }

        public static void ListenForBroadcastResponse(UdpState state)
        {
            state.Buffer = new byte[1024];
            // At most 82 bytes are received per datagram into the 1024-byte buffer.
            state.Socket.BeginReceiveFrom(state.Buffer, 0, 82, SocketFlags.None, ref state.RemoteEndPoint, MessageReceived, state);
        }

        private static void MessageReceived(IAsyncResult result)
        {
            try
            {
                var state = (UdpState)result.AsyncState;
                var localIpAddresses = new List<IPAddress>(TcpUtil.GetLocalIpAddresses());
                int receivedBytesCount = state.Socket.EndReceiveFrom(result, ref state.RemoteEndPoint);
                var remoteAddress = ((IPEndPoint)state.RemoteEndPoint).Address;

                // The host's own probes arrive on this socket too; they come from a local address
                // and are two bytes long, so they are skipped.
                if (!localIpAddresses.Contains(remoteAddress) && receivedBytesCount == 40)
                {
                    state.Address = remoteAddress;
                }
                else
                {
                    // The endpoint is reset before re-arming, so the next receive starts from the
                    // Any endpoint again.
                    state.RemoteEndPoint = new IPEndPoint(IPAddress.Any, state.Port);
                    state.Socket.BeginReceiveFrom(state.Buffer, 0, 82, SocketFlags.None, ref state.RemoteEndPoint, MessageReceived, state);
                }
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Shared between FindListener and the receive callback. RemoteEndPoint is a field because it
    /// is passed by ref to BeginReceiveFrom and EndReceiveFrom.
    /// </summary>
    public class UdpState
    {
        public Socket    Socket            { get; set; }
        public EndPoint  RemoteEndPoint;
        public IPAddress Address           { get; set; }
        public int       Port              { get; set; }
        public byte[]    Buffer;
    }
}
