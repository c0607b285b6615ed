/*
 * Opens TCP connections and lists local IPv4 addresses. Connect(port) searches the local subnets
 * for a host listening on a port. A background PortScan thread splits the usable addresses with
 * Algorithm.Partition and starts one MultipleAddressesConnect thread per group. Each worker tries
 * its addresses in turn with Connect(endPoint, timeout); the first success stores the socket and
 * sets the connection event. PortScan sets the finished event once every worker has ended.
 * Connect(endPoint, timeout) starts BeginConnect, and OnConnected ends the connect, records any
 * error and wakes the waiter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using RallaRia.Core.Util;

namespace RallaRia.Core.Network
{
    public static class TcpUtil
    {
        public static Socket Connect(int port)
        {
            // Each address gets 500 ms, and the whole scan has no overall limit.
            return Connect(port, -1, 500);
        }

        public static Socket Connect(int port, int timeoutInMilliseconds, int connectionTimeoutInMilliseconds)
        {
            using (var connectionEvent = new ManualResetEvent(false))
            using (var finishedEvent   = new ManualResetEvent(false))
            {
                var args = new PortScanArgs(port, connectionTimeoutInMilliseconds, connectionEvent, finishedEvent);

                var thread = new Thread(PortScan) {IsBackground = true};
                thread.Start(args);

                // Index 0 means a socket was found, 1 means every worker ended without one, and
                // WaitTimeout means the overall limit passed.
                int index = WaitHandle.WaitAny(new[] {args.ConnectionEvent, args.FinishedEvent}, timeoutInMilliseconds);

                if (thread.IsAlive)
                {
                    // Aborting the scan thread runs its finally block, which aborts the remaining
                    // workers.
                    thread.Abort();
                }

                // Only exceptions that PortScan records itself reach this point; workers record
                // theirs on their own args objects.
                if (args.Exception != null)
                {
                    throw args.Exception;
                }

                switch (index)
                {
                    case 0: return args.FoundSocket;
                    case 1: throw new NoAddressFoundException();
                    default: throw new TimeLimitException();
                }
            }
        }

        public static Socket Connect(IPEndPoint remoteEndPoint)
        {
            return Connect(remoteEndPoint, -1);
        }

        /// <summary>
        /// Throws TimeoutException if the connect does not finish in time, and the SocketException
        /// of a refused or failed connect. Either way the socket is closed.
        /// </summary>
        public static Socket Connect(IPEndPoint remoteEndPoint, int timeoutInMilliseconds)
        {
            // A timeout of -1 makes WaitOne wait without a limit.
            using (var connectionEvent = new ManualResetEvent(false))
            {
                var newSocket      = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                var connectionArgs = new SocketConnectionArgs(newSocket, connectionEvent);

                newSocket.BeginConnect(remoteEndPoint.Address, remoteEndPoint.Port, OnConnected, connectionArgs);

                // On timeout the socket is closed, so the pending connect ends and the socket is
                // not returned.
                if (!connectionEvent.WaitOne(timeoutInMilliseconds, false))
                {
                    newSocket.Close();
                    throw new TimeoutException();
                }

                // This holds the error that OnConnected stored from EndConnect, such as a refused
                // connection.
                if (connectionArgs.Exception != null)
                {
                    newSocket.Close();
                    throw connectionArgs.Exception;
                }

                return newSocket;
            }
        }
                
        public static IEnumerable<IPAddress> GetLocalIpAddresses()
        {
            // Only IPv4 addresses from the host's own DNS entry are kept.
            IPHostEntry ipHostEntry = Dns.GetHostEntry(Dns.GetHostName());
            var ipAddresses         = new List<IPAddress>();

            foreach (IPAddress ipAddress in ipHostEntry.AddressList)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddresses.Add(ipAddress);
                }
            }

            return ipAddresses;
        }

        /// <summary>
        /// Looks for the address among the unicast addresses of every network interface and returns
        /// that entry's IPv4 mask; it throws if no interface has the address.
        /// </summary>
        public static IPAddress GetSubnetMask(IPAddress address)
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ui in n.GetIPProperties().UnicastAddresses)
                {
                    if (ui.Address.Equals(address))
                    {
                        return ui.IPv4Mask;
                    }
                }
            }

            throw new NoAddressFoundException();
        }

        /// <summary>
        /// This is evaluated lazily, one local address at a time. It fails with
        /// NoAddressFoundException when no interface owns a listed address.
        /// </summary>
        public static IEnumerable<IPAddress> GetUsableLocalIpAddresses()
        {
            foreach (IPAddress ipAddress in GetLocalIpAddresses())
            {
                IPAddress subnetMask = GetSubnetMask(ipAddress);
                foreach (IPAddress usableAddress in GetUsableLocalIpAddresses(ipAddress, subnetMask))
                {
                    yield return usableAddress;
                }
            }
        }

        public static IEnumerable<IPAddress> GetUsableLocalIpAddresses(IPAddress address, IPAddress subnetMask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (addressBytes.Length != subnetMaskBytes.Length)
            {
                // This catches, for example, an IPv4 address paired with an IPv6 mask.
                throw new ArgumentException();
            }

            var networkAddressBytes   = new byte[addressBytes.Length];
            var broadcastAddressBytes = new byte[addressBytes.Length];

            for (int i = 0; i < networkAddressBytes.Length; i++)
            {
                networkAddressBytes[i]   = (byte) (addressBytes[i] & subnetMaskBytes[i]);
                // ~ widens the byte to int, and the cast keeps the low eight bits: ~255 gives 0
                // and ~0 gives 255.
                broadcastAddressBytes[i] = (byte) (addressBytes[i] | ~subnetMaskBytes[i]);
            }

            int startAddress = ConverterUtil.ToInt32(networkAddressBytes, 0);
            int endAddress   = ConverterUtil.ToInt32(broadcastAddressBytes, 0);

            int currentAddress = startAddress;
            // The loop increments before it yields, so the network address itself is never
            // yielded.
            while (currentAddress < endAddress)
            {
                currentAddress++;
                yield return new IPAddress(ConverterUtil.ToBytes(currentAddress));
            }
        }

        /// <summary>
        /// Callback for BeginConnect; the event is set on success and, with the error kept, on a
        /// refused or failed connect.
        /// </summary>
        private static void OnConnected(IAsyncResult result)
        {
            var connectionArgs = result.AsyncState as SocketConnectionArgs;
            if (connectionArgs == null)
            {
                return;
            }

            try
            {
                Socket socket = connectionArgs.Socket;
                if (socket != null)
                {
                    try
                    {
                        // EndConnect throws SocketException for a refused or failed connect. It is
                        // stored and the event is still set, so the waiter wakes at once instead
                        // of timing out.
                        socket.EndConnect(result);
                    }
                    catch (SocketException x)
                    {
                        connectionArgs.Exception = x;
                    }
                    connectionArgs.ConnectionEvent.Set();
                }
            }
            catch(SocketException){}
            catch(Exception x)
            {
                connectionArgs.Exception = x;
            }
        }

        private static void PortScan(object state)
        {
            var args = state as PortScanArgs;
            if (args == null)
            {
                return;
            }
            
            var threads = new List<Thread>();

            try
            {
                // One worker thread is started per partition, and each gets its own copy of the
                // addresses.
                foreach (List<IPAddress> addresses in Algorithm.Partition(GetUsableLocalIpAddresses(), 2))
                {
                    var thread = new Thread(MultipleAddressesConnect) {IsBackground = true};
                    thread.Start(new IpAddressesConnectionArgs(new List<IPAddress>(addresses), args));
                    threads.Add(thread);
                }

                // The loop polls every args.Timeout ms until no worker is alive.
                while (threads.Count > 0)
                {
                    threads.RemoveAll(x => !x.IsAlive);
                    Thread.Sleep(args.Timeout);
                }

                // The finished event is set only after every worker has ended. If one connected
                // earlier, the caller has already woken on the connection event.
                args.FinishedEvent.Set();
            }
            catch (TimeoutException) {}
            catch(ThreadAbortException) {}
            catch (Exception x)
            {
                args.Exception = x;
            }
            finally
            {
                // This runs on every exit, including an abort by the caller, so no worker is left
                // running after PortScan.
                foreach (Thread thread in threads)
                {
                    thread.Abort();
                }
            }
        }
        
        /// <summary>
        /// Tries each address in its list in order and returns at the first connection.
        /// </summary>
        private static void MultipleAddressesConnect(object state)
        {
            var args = state as IpAddressesConnectionArgs;
            if (args == null)
            {
                return;
            }

            Socket socket;
            foreach(IPAddress ipAddress in args.Addresses)
            {
                try
                {
                    // Connect closes the socket and throws on timeout or failure, so a failed
                    // address leaves no open socket.
                    socket = Connect(new IPEndPoint(ipAddress, args.Port), args.Timeout);
                                        
                    if(socket != null)
                    {
                        // The socket is stored before the event is set, so a caller woken by the
                        // event reads it.
                        args.FoundSocket = socket;
                        args.ConnectionEvent.Set();
                        return;
                    }
                }
                catch (TimeoutException) {}
                // A refused address is passed over like one that does not answer.
                catch (SocketException) {}
                catch(ThreadAbortException) {}
                catch(Exception x)
                {
                    args.Exception = x;
                }
            }
        }
    }
}
