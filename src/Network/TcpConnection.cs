/*
 * Wraps a connected socket with logging, a liveness check, a close event and the hand-off of the
 * socket to another process. Constructors either adopt an existing socket or rebuild one from
 * SocketInformation. The duplicated flag is stored in the socket's UseOnlyOverlappedIO and read
 * back through WasDuplicated. A null logger turns LogBytes and LogMessage into no-ops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using RallaRia.Core.Util;

namespace RallaRia.Core.Network
{
    public class TcpConnection
    {
        public event CloseConnectionHandler ConnectionClosed;

        public TcpConnection(SocketInformation socketInfo)
            : this(socketInfo, null)
        {
        }

        public TcpConnection(SocketInformation socketInfo, System.Action<string> logger) : this(new Socket(socketInfo), true, logger)
        {
        }

        public TcpConnection(Socket socket)
            : this(socket, null)
        { }

        public TcpConnection(Socket socket, System.Action<string> logger) : this(socket, false, logger)
        {
        }

        protected TcpConnection(Socket socket, bool isDuplicatedSocket) : this(socket, isDuplicatedSocket, null)
        {
        }

        protected TcpConnection(Socket socket, bool isDuplicatedSocket, System.Action<string> logger)
        {
            Socket = socket;
            // This flag is the only record of whether the socket came from a duplication.
            Socket.UseOnlyOverlappedIO = isDuplicatedSocket;
            Logger = logger;
        }

        protected Action<string> Logger { get; private set; }

        public bool IsActive
        {
            get
            {
                try
                {
                    // Poll with SelectRead is true when data is waiting or when the peer has
                    // closed. With nothing available the second case applies, so the connection
                    // counts as active only when Poll is false or bytes remain. A socket that
                    // throws or is disposed counts as inactive.
                    return !Socket.Poll(1, SelectMode.SelectRead) || (Socket.Available != 0);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                return false;
            }
        }

        public Socket Socket { get; private set; }

        public EndPoint LocalEndPoint
        {
            get { return Socket.LocalEndPoint; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return Socket.RemoteEndPoint; }
        }

        public bool WasDuplicated
        {
            get { return Socket.UseOnlyOverlappedIO; }
        }

        public void Close()
        {
            // The remote endpoint is read and the event raised before Socket.Close, while the
            // socket can still report its peer.
            if (ConnectionClosed != null)
            {
                ConnectionClosed(this, Socket.RemoteEndPoint);
            }
            Socket.Close();
        }

        public SocketInformation DuplicateAndClose(int targetProcessId)
        {
            // Mono hands the same descriptor to the duplicate and drops the old handle without
            // closing it; its finalizer would later close the descriptor under the duplicate.
            object handle = typeof(Socket).GetProperty("SafeHandle", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(Socket);
            SocketInformation socketInfo = Socket.DuplicateAndClose(targetProcessId);
            // If reflection finds no such property, handle is null and the finalizer is left as it
            // is.
            if (handle != null)
            {
                GC.SuppressFinalize(handle);
            }
            return socketInfo;
        }

        protected void LogBytes(string action, System.Collections.Generic.ICollection<byte> buffer, int count)
        {
            if (Logger != null)
            {
                // Only the first count bytes are formatted, so a partly filled receive buffer logs
                // just what arrived.
                Logger(string.Format("{0} raw bytes: {1}", action, GetHexString(buffer, count)));
            }
        }

        protected void LogMessage(string message)
        {
            if (Logger != null)
            {
                Logger(message);
            }
        }

        private static string GetHexString(System.Collections.Generic.ICollection<byte> buffer, int count)
        {
            return ConverterUtil.ToHexString(buffer, 0, count, ConverterUtil.Option.Lowercase, " ");
        }
    }
}
