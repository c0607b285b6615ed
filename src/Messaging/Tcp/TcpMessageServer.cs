/*
 * A TCP server that turns each accepted socket into a DispatchedTcpMessageConnection sharing the
 * server's protocol, dispatcher and logger.
 */
using System.Net;
using System.Net.Sockets;
using RallaRia.Core.Network;

namespace RallaRia.Core.Messaging.Tcp
{
    public class TcpMessageServer : TcpServer
    {
        public TcpMessageServer(IPEndPoint endPoint, MessageProtocol protocol) : this(endPoint, protocol, null)
        {
        }

        public TcpMessageServer(IPEndPoint endPoint, MessageProtocol protocol, System.Action<string> logger) : base(endPoint, logger)
        {
            this.Protocol = protocol;
        }

        public TcpMessageServer(IPAddress address, int port, MessageProtocol protocol) : this(address, port, protocol, null)
        {
        }

        public TcpMessageServer(IPAddress address, int port, MessageProtocol protocol, System.Action<string> logger) : this(new IPEndPoint(address, port), protocol, logger)
        {
        }

        public MessageProtocol Protocol { get; private set; }
        /// <summary>
        /// Read at each accept, so a dispatcher set after construction applies to connections
        /// accepted from then on; a null value gives connections that discard their messages.
        /// </summary>
        public MessageDispatcher Dispatcher { get; set; }

        protected override TcpConnection AcceptConnection(Socket socket)
        {
            // A null socket yields no connection.
            if (socket == null)
            {
                return null;
            }
            return new DispatchedTcpMessageConnection(socket, Protocol, Dispatcher, Logger);
        }
    }
}
