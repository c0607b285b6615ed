/*
 * Queues framed messages and hands out one per Receive call, waiting on a start event, a receive
 * event and a stop event when the queue is empty. MessageStarted and MessageFramed override the
 * base connection: the first sets the start event, the second enqueues the message under a lock
 * and then sets the receive event. Receive clears both events, takes a waiting message if there is
 * one, and otherwise waits. While waiting, a start signal switches the wait to the receive
 * timeout, a receive signal dequeues, the stop event throws ThreadStoppedException, and a timeout
 * throws TimeLimitException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.Messaging.Tcp
{
    public class QueuedTcpMessageConnection : TcpMessageConnection
    {
        /// <summary>
        /// Both values are in milliseconds. The parameterless Receive uses them through the
        /// properties that the constructors set to these values.
        /// </summary>
        public const int DefaultMessageReceiveTimeout = 10000;
        public const int DefaultMessageStartTimeout   = 10000;

        /// <summary>
        /// These are manual-reset events, so a Set stays signalled until Reset is called. C# runs
        /// field initializers before the base constructor, so the events and queue already exist if
        /// the base constructor triggers an override.
        /// </summary>
        private readonly EventWaitHandle _startEvent   = new ManualResetEvent(false);
        private readonly EventWaitHandle _receiveEvent = new ManualResetEvent(false);

        /// <summary>
        /// The thread that frames messages and the caller of Receive both use this queue, and every
        /// access locks on the queue itself.
        /// </summary>
        private readonly Queue<Message> _queuedMessages = new Queue<Message>();

        /// <summary>
        /// The stop event created here is never set by this class, so a wait can only be stopped
        /// through the StopEvent property.
        /// </summary>
        public QueuedTcpMessageConnection(IPEndPoint endPoint, MessageProtocol protocol) :
            this(endPoint, protocol, new ManualResetEvent(false))
        {
        }

        /// <summary>
        /// TcpUtil.Connect(endPoint) waits without a time limit and throws if the connect fails.
        /// </summary>
        public QueuedTcpMessageConnection(IPEndPoint endPoint, MessageProtocol protocol,
                                          EventWaitHandle stopEvent) :
            this(Network.TcpUtil.Connect(endPoint), protocol, stopEvent)
        {
        }

        public QueuedTcpMessageConnection(SocketInformation socketInfo, MessageProtocol protocol) :
            this(socketInfo, protocol, new ManualResetEvent(false))
        {
        }

        public QueuedTcpMessageConnection(SocketInformation socketInfo, MessageProtocol protocol,
                                          EventWaitHandle stopEvent) :
            this(socketInfo, protocol, stopEvent, null)
        {
        }

        public QueuedTcpMessageConnection(SocketInformation socketInfo, MessageProtocol protocol,
                                          EventWaitHandle stopEvent, Action<string> logger) :
            base(socketInfo, protocol, new MessageFramer(protocol), logger)
        {
            MessageStartTimeout   = DefaultMessageStartTimeout;
            MessageReceiveTimeout = DefaultMessageReceiveTimeout;
            StopEvent             = stopEvent;
            // Buffering starts only after the timeouts and the stop event are assigned.
            BeginBufferingReceivedData();
        }

        public QueuedTcpMessageConnection(Socket socket, MessageProtocol protocol, EventWaitHandle stopEvent) :
            this(socket, protocol, stopEvent, null)
        {
        }

        public QueuedTcpMessageConnection(Socket socket, MessageProtocol protocol, EventWaitHandle stopEvent, Action<string> logger) :
            base(socket, protocol, new MessageFramer(protocol), logger)
        {
            MessageStartTimeout   = DefaultMessageStartTimeout;
            MessageReceiveTimeout = DefaultMessageReceiveTimeout;
            StopEvent             = stopEvent;
            BeginBufferingReceivedData();
        }

        public int MessageStartTimeout   { get; set; }
        public int MessageReceiveTimeout { get; set; }
        public EventWaitHandle StopEvent { get; set; }

        public Message Receive()
        {
            return Receive(MessageStartTimeout, MessageReceiveTimeout);
        }

        public Message Receive(int startTimeout, int receiveTimeout)
        {
            // Both events are cleared before the queue is looked at, so a signal left from an
            // earlier message does not end the wait early and a message framed after the look
            // still ends it.
            _startEvent.Reset();
            _receiveEvent.Reset();

            Message message = RetrieveMessage();
            if (message != null)
            {
                return message;
            }
            // The queue was empty, so the call blocks until a message is framed, the stop event
            // fires or a timeout passes.
            return ReceiveMessage(startTimeout, receiveTimeout);
        }

        private Message ReceiveMessage(int startTimeout, int receiveTimeout)
        {
            // The first wait allows startTimeout for a message to begin. With the defaults, a
            // message gets up to 10 s to start, then up to 10 s after each start signal to be
            // framed.
            int timeout = startTimeout;
            while (true)
            {
                // WaitAny reports the lowest signalled index, so a start signal is handled before
                // a receive signal that arrives at the same time; the receive signal is seen on
                // the next pass.
                switch (WaitHandle.WaitAny(new[] {_startEvent, _receiveEvent, StopEvent}, timeout))
                {
                    case 0: //start event
                        // Without this reset, the manual-reset start event would keep returning
                        // index 0 and the loop would spin.
                        _startEvent.Reset();
                        // Each further start signal begins a fresh receiveTimeout window.
                        timeout = receiveTimeout;
                        break;
                    case 1: //receive event
                        return RetrieveMessage();
                    case 2:
                        throw new ThreadStoppedException();
                    case WaitHandle.WaitTimeout:
                        throw new TimeLimitException();
                }
            }
        }

        private void StoreMessage(Message message)
        {
            lock (_queuedMessages)
            {
                _queuedMessages.Enqueue(message);
            }
        }

        private Message RetrieveMessage()
        {
            Message message;
            lock (_queuedMessages)
            {
                // An empty queue gives null rather than an exception; Receive uses null to mean
                // "go and wait".
                message = _queuedMessages.Count > 0 ? _queuedMessages.Dequeue() : null;
            }
            return message;
        }

        public override void MessageStarted(object sender, byte[] bytes)
        {
            _startEvent.Set();
            LogMessage("message started.");
        }

        public override void MessageFramed(object sender, Message message)
        {
            // The message is enqueued before the event is set, so a waiter woken by the event
            // finds it in the queue.
            StoreMessage(message);
            _receiveEvent.Set();
            LogMessage("message framed.");
        }
    }
}
