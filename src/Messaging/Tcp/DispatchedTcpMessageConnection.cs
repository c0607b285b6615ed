/*
 * A message connection that hands each framed message, together with the connection it came from,
 * to a dispatcher. It builds a MessageFramer over the protocol and starts receiving as soon as
 * construction ends.
 */
using System.Net;
using System.Net.Sockets;
using RallaRia.Core.Network;

namespace RallaRia.Core.Messaging.Tcp
{
    public class DispatchedTcpMessageConnection : TcpMessageConnection
    {
        public DispatchedTcpMessageConnection(IPEndPoint endPoint, MessageProtocol protocol, MessageDispatcher dispatcher) : this(endPoint, protocol, dispatcher, null)
        {
        }

        /// <summary>
        /// The endpoint overloads first open a socket through TcpUtil.Connect, passing 10000, and
        /// then follow the socket path.
        /// </summary>
        public DispatchedTcpMessageConnection(IPEndPoint endPoint, MessageProtocol protocol, MessageDispatcher dispatcher, System.Action<string> logger) : this(TcpUtil.Connect(endPoint, 10000), protocol, dispatcher, logger)
        {
        }

        public DispatchedTcpMessageConnection(Socket socket, MessageProtocol protocol, MessageDispatcher dispatcher) : this(socket, protocol, dispatcher, null)
        {
        }

        public DispatchedTcpMessageConnection(Socket socket, MessageProtocol protocol, MessageDispatcher dispatcher, System.Action<string> logger) : base(socket, protocol, new MessageFramer(protocol), logger)
        {
            // The dispatcher is assigned before receiving starts, so a message that arrives at
            // once reaches it.
            this.Dispatcher = dispatcher;
            this.BeginBufferingReceivedData();
        }

        public MessageDispatcher Dispatcher { get; private set; }

        public override void MessageStarted(object sender, byte[] bytes)
        {
        }

        public override void MessageFramed(object sender, Message message)
        {
            // With no dispatcher, framed messages are discarded.
            if (this.Dispatcher != null)
            {
                this.Dispatcher.Dispatch(this, message);
            }
        }
    }
}
