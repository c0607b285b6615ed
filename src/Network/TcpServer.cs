namespace RallaRia.Core.Network
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    /// <summary>
    /// A TCP Server which handles connect requests from client. This
    /// server loops waiting for clients to make connections. As soon
    /// as a connect request arrives, the connection handler is called to
    /// handle the connect including any data exchange. Meanwhile, the server
    /// can accept other incoming connect requests. Note that this server
    /// stores the client connection data in memory.
    /// Step 1. Start()
    /// Step 2. Do Work
    /// Step 3. Stop()
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Guards _listener. A null listener is the only marker that the server is stopped.
        /// </summary>
        private readonly object _listenerLock = new object();
        private TcpListener _listener;
        /// <summary>
        /// Given to every connection handler. It is set on Stop and reset on Start.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Keeps accepted connections. Inactive ones are pruned by the timer and on Stop; active
        /// ones stay.
        /// </summary>
        private readonly List<TcpConnection> _clients = new List<TcpConnection>();
        /// <summary>
        /// Creates an instance of Server.
        /// </summary>
        /// <param name="endPoint">The network end point.</param>
        /// <param name="logger">An action that takes a string, used for logging.</param>
        public TcpServer(IPEndPoint endPoint, Action<string> logger)
        {
            IPEndPoint = endPoint;
            Logger = logger;
            // The timer runs from construction, even before Start: first after 10 s, then every 10
            // s.
            CleanupTimer = new Timer(OnCleanup, null, 10000, 10000);
        }
        /// <summary>
        /// Creates an instance of Server.
        /// </summary>
        /// <param name="address">The local IP address for the server</param>
        /// <param name="port">The port the server listens on.</param>
        /// <param name="logger">An action that takes a string, used for logging.</param>
        public TcpServer(IPAddress address, int port, Action<string> logger) :
            this(new IPEndPoint(address, port), logger)
        {
        }
        /// <summary>
        /// the delegate to call on a client accept
        /// </summary>
        public TcpServerEventDelegate AsyncConnectionHandler { get; set; }
        /// <summary>
        /// the delegate to call on an internal sever error
        /// </summary>
        public TcpServerApplicationErrorDelegate AppErrorHandler { get; set; }
        /// <summary>
        /// true if the server is stopped
        /// </summary>
        public bool IsShutdown
        {
            get
            {
                lock (_listenerLock)
                {
                    return _listener == null;
                }
            }
        }
        /// <summary>
        /// An action to start the server
        /// </summary>
        public virtual void Start()
        {
            if (IsShutdown)
            {
                // Reset before the listener accepts so handlers of this run do not see the stop
                // signal from a previous run.
                _stopEvent.Reset();
                lock (_listenerLock)
                {
                    // IPEndPoint is read back from the listener afterwards, so port 0 becomes the
                    // port actually bound.
                    _listener = new TcpListener(IPEndPoint);
                    _listener.Start();
                    _listener.BeginAcceptSocket(OnAccept, _listener);
                    IPEndPoint = (IPEndPoint)_listener.LocalEndpoint;
                }
                return;
            }
            // Starting twice throws instead of opening a second listener.
            throw new TcpServerException("Server already started");
        }
        /// <summary>
        /// An action to stop the server
        /// </summary>
        public virtual void Stop()
        {
            if (IsShutdown == false)
            {
                // The stop event is set before the listener closes so running handlers are
                // signalled first.
                _stopEvent.Set();
                lock (_listenerLock)
                {
                    _listener.Stop();
                    _listener = null;
                }
                // Only inactive connections are removed; active ones stay in the list.
                RemoveInactiveConnections();
                return;
            }
            throw new TcpServerException("Server already stopped");
        }
        protected Action<string> Logger { get; private set; }
        /// <summary>
        /// Callback used to accept a connection from a remote site.
        /// Call EndAccept to complete the connection, hand the connection
        /// to the connection handler, and wait for the next connection.
        /// </summary>
        /// <param name="res"></param>
        protected void OnAccept(IAsyncResult res)
        {
            // After Stop, a pending accept callback returns here without calling EndAcceptSocket.
            if (IsShutdown)
                return;
            TcpConnection connection = null;
            try
            {
                connection = AcceptConnection(GetSocket(res));
                if (connection != null)
                {
                    // The handler runs on this callback thread. The next accept begins only after
                    // it returns, so a blocking handler holds up further accepts.
                    HandleConnection(connection);
                    StoreConnection(connection);
                }
            }
            catch (Exception x)
            {
                HandleException(connection, x);
            }

            // The next accept begins after a failed accept or handler too, and the listener is
            // looked at under the lock, so a Stop in between is seen.
            lock (_listenerLock)
            {
                if (_listener != null)
                {
                    // OnAccept ignores its state argument, so null here is equivalent to the
                    // listener passed in Start.
                    _listener.BeginAcceptSocket(OnAccept, null);
                }
            }
        }

        private Socket GetSocket(IAsyncResult res)
        {
            Socket s;
            lock (_listenerLock)
            {
                // Returns null if Stop ran in between; AcceptConnection then returns null.
                s = _listener == null ? null : _listener.EndAcceptSocket(res);
            }
            return s;
        }
        /// <summary>
        /// Timer which periodically removes the inactive connections
        /// </summary>
        internal System.Threading.Timer CleanupTimer { get; private set; }
        /// <summary>
        /// Called by the cleanup timer to perform the cleanup.
        /// </summary>
        /// <param name="state"></param>
        private void OnCleanup(object state)
        {
            try
            {
                DoCleanup();
            }
            catch (Exception x)
            {
                // Exceptions are logged, not thrown, because an unhandled exception on the timer
                // thread ends the process.
                LogMessage(x.ToString());
            }
        }

        /// <summary>
        /// Overrides should call the base to keep pruning the connection list.
        /// </summary>
        protected virtual void DoCleanup()
        {
            RemoveInactiveConnections();
        }
        /// <summary>
        /// Stores a new instance of TCPconnection in memeory.
        /// </summary>
        /// <param name="connection">New active connection instance</param>
        private void StoreConnection(TcpConnection connection)
        {
            lock (_clients)
            {
                _clients.Add(connection);
            }
        }
        private void RemoveInactiveConnections()
        {
            lock (_clients)
            {
                _clients.RemoveAll(conn => conn.IsActive == false);
            }
        }
        /// <summary>
        /// The end point the server listens on.
        /// </summary>
        public IPEndPoint IPEndPoint { get; private set; }

        /// <summary>
        /// Creates an instance of TcpConnection.
        /// </summary>
        /// <param name="socket">The basic tcp socket</param>
        /// <returns>A new instance of the TcpConnection.</returns>   
        protected virtual TcpConnection AcceptConnection(Socket socket)
        {
            // A null socket means the listener was already stopped.
            if (socket == null)
                return null;

            return new TcpConnection(socket);
        }
        private void HandleConnection(TcpConnection connection)
        {
            // Without a handler the connection is still stored, but nothing reads from it.
            if (connection == null || AsyncConnectionHandler == null)
                return;

            AsyncConnectionHandler(this, new TcpServerEventArgs(connection, _stopEvent));
        }
        /// <summary>
        /// Sets the last error for the client
        /// </summary>
        /// <param name="connection">The connection related to the last error</param>
        /// <param name="x">The last error</param>
        private void HandleException(TcpConnection connection, Exception x)
        {
            try
            {
                // Every step is guarded so the accept callback never throws. Errors in the error
                // handler are only logged.
                LogMessage(x.ToString());

                if (connection != null)
                {
                    connection.Close();
                }
                if (AppErrorHandler != null)
                {
                    AppErrorHandler(this, new TcpApplicationErrorEventArgs(x));
                }
            }
            catch (Exception e)
            {
                LogMessage(e.ToString());
            }
        }

        protected void LogMessage(string message)
        {
            if (Logger != null)
            {
                Logger(message);
            }
        }
    }
}
