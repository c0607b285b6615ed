/*
 * Base for socket connections that exchange protocol messages. Outgoing messages are serialized by
 * the protocol and sent synchronously. Incoming bytes are received asynchronously into a fixed
 * buffer and fed to a MessageFramer, whose started and framed events call the subclass's two
 * abstract methods. Each receive that yields data starts the next, so one receive is pending at a
 * time once BeginBufferingReceivedData has been called.
 */
using System.Net.Sockets;
using RallaRia.Core.Network;

namespace RallaRia.Core.Messaging.Tcp
{
    public abstract class TcpMessageConnection : TcpConnection, IMessageConnection
    {
        public const int DefaultMessageBufferSize = 1024;

        public abstract void MessageStarted(object sender, byte[] bytes);
        public abstract void MessageFramed(object sender, Message message);

        /// <summary>
        /// Takes the SocketInformation produced by Socket.DuplicateAndClose, builds the socket from
        /// it and marks the connection as duplicated.
        /// </summary>
        protected TcpMessageConnection(SocketInformation socketInfo, MessageProtocol protocol, MessageFramer framer, System.Action<string> logger) : this(new Socket(socketInfo), protocol, framer, true, logger)
        {
        }

        protected TcpMessageConnection(Socket socket, MessageProtocol protocol, MessageFramer framer, System.Action<string> logger) : this(socket, protocol, framer, false, logger)
        {
        }

        private TcpMessageConnection(Socket socket, MessageProtocol protocol, MessageFramer framer, bool isDuplicatedSocket, System.Action<string> logger) : base(socket, isDuplicatedSocket, logger)
        {
            // Each receive reads at most 1024 bytes, so a longer message comes in over several
            // receives.
            this.MessageBuffer = new byte[DefaultMessageBufferSize];
            this.Protocol = protocol;
            this.MessageFramer = framer;
            this.MessageFramer.MessageStarted += this.MessageStarted;
            this.MessageFramer.MessageFramed += this.MessageFramed;
        }

        private byte[] MessageBuffer { get; set; }

        public MessageFramer MessageFramer { get; private set; }

        public MessageProtocol Protocol { get; private set; }

        public void Send(Message message)
        {
            this.Send(this.Protocol.Serialize(message));
        }

        public void Send(byte[] bytes)
        {
            // The bytes are logged before and after the blocking send, so a send that throws
            // leaves only the first log line.
            this.LogBytes("sending", bytes, bytes.Length);
            this.Socket.Send(bytes);
            this.LogBytes("sent", bytes, bytes.Length);
        }

        private void OnReceive(System.IAsyncResult result)
        {
            try
            {
                int bytesReceived = this.Socket.EndReceive(result);
                // Zero bytes means the peer shut the connection down, so it is closed, which
                // raises ConnectionClosed.
                if (bytesReceived > 0)
                {
                    this.LogBytes("received", this.MessageBuffer, bytesReceived);
                    this.MessageFramer.BufferAndFrameBytes(this.MessageBuffer, bytesReceived);
                    // The next receive reuses the same buffer from offset 0, so it starts only
                    // after the framer has been given these bytes.
                    this.BeginBufferingReceivedData();
                }
                else
                {
                    this.Close();
                }
            }
            catch (SocketException e)
            {
                this.Close();
                this.LogMessage(e.ToString());
            }
            catch (System.ObjectDisposedException)
            {
                // The connection was closed on this side: the receive ends quietly.
            }
        }

        /// <summary>
        /// Subclasses call this at the end of their constructors, so a message that arrives at once
        /// finds what MessageFramed uses already set.
        /// </summary>
        protected void BeginBufferingReceivedData()
        {
            this.Socket.BeginReceive(this.MessageBuffer, 0, this.MessageBuffer.Length, SocketFlags.None, this.OnReceive, null);
        }
    }
}
