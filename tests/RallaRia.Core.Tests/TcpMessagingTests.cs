/*
 * Checks the TCP layer under the sync protocol. TcpServer must hand accepted connections to its
 * handler. TcpMessageServer must echo MfmSyncProtocol messages to queued, dispatched and
 * duplicated-socket connections, and TcpPort must skip a port in use. StartEchoServer and
 * ActionDispatcher let a test script the server side as a lambda; the echo server sends back each
 * message it receives.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RallaRia.Core.Messaging;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Messages;
using RallaRia.Core.Messaging.Tcp;
using RallaRia.Core.Network;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class TcpMessagingTests
    {
        [Fact]
        public void TcpServerHandsEachConnectionToItsHandlerUntilStopped()
        {
            var server = new TcpServer(IPAddress.Loopback, 0, null);
            var handled = new ManualResetEvent(false);
            TcpServerEventArgs args = null;
            int calls = 0;
            // The first handler call fails; the server goes on accepting.
            server.AsyncConnectionHandler = (s, e) => { if (++calls == 1) throw new InvalidOperationException(); args = e; handled.Set(); };
            server.Start();
            using (var failed = new TcpClient())
            using (var client = new TcpClient())
            {
                failed.Connect(server.IPEndPoint);
                client.Connect(server.IPEndPoint);
                Assert.True(handled.WaitOne(5000));
                // The handled connection's remote end is the second client's local end, so the
                // failing first call did not stop the accept loop.
                Assert.Equal(client.Client.LocalEndPoint, args.Connection.RemoteEndPoint);
                // The stop event stays unset while the server runs and is set once Stop returns,
                // as checked after the using block.
                Assert.False(args.StopEvent.WaitOne(0));
                server.Stop();
            }
            Assert.True(args.StopEvent.WaitOne(0));
            // A second Stop on a stopped server is expected to throw TcpServerException.
            Assert.Throws<TcpServerException>(() => server.Stop());
        }

        [Fact]
        public void MessageServerEchoesToQueuedAndDispatchedConnections()
        {
            var server = StartEchoServer();
            try
            {
                var queued = new QueuedTcpMessageConnection(server.IPEndPoint, new MfmSyncProtocol());
                queued.Send(new MfmSyncMessage(MfmSyncCommandType.Bye));
                // QueuedTcpMessageConnection gives replies back through Receive, which the caller
                // pulls.
                Assert.Equal(MfmSyncCommandType.Bye, ((MfmSyncMessage)queued.Receive()).CommandType);
                queued.Close();

                var replies = new BlockingCollection<Message>();
                // DispatchedTcpMessageConnection instead pushes each reply to its dispatcher, so
                // replies are collected in a BlockingCollection and awaited for up to 5000 ms.
                var dispatched = new DispatchedTcpMessageConnection(server.IPEndPoint, new MfmSyncProtocol(), new ActionDispatcher((c, m) => replies.Add(m)));
                dispatched.Send(new MfmSyncFileNameMessage("echo.txt"));
                Message reply;
                Assert.True(replies.TryTake(out reply, 5000));
                Assert.Equal("echo.txt", ((MfmSyncFileNameMessage)reply).FileName);
                dispatched.Close();
            }
            finally
            {
                server.Stop();
            }

            // Nothing listens any more: the connect is refused at once.
            var refused = Task.Run(() => new QueuedTcpMessageConnection(server.IPEndPoint, new MfmSyncProtocol()));
            // Task.Wait wraps the constructor's SocketException in an AggregateException, so the
            // inner exception is the one checked.
            Assert.IsType<SocketException>(Assert.Throws<AggregateException>(() => refused.Wait(5000)).InnerException);
        }

        [Fact]
        public void DuplicatedSocketReopensAsQueuedConnection()
        {
            var server = StartEchoServer();
            try
            {
                var original = new TcpConnection(TcpUtil.Connect(server.IPEndPoint));
                // The socket is duplicated for the current process's id, and the returned
                // SocketInformation is used below to reopen the same connection.
                SocketInformation info = original.DuplicateAndClose(Process.GetCurrentProcess().Id);
                // Forcing a collection and running finalizers first means the echo below passes
                // only if finalizing the original connection's objects leaves the duplicated
                // socket usable.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var reopened = new QueuedTcpMessageConnection(info, new MfmSyncProtocol());
                reopened.Send(new MfmSyncMessage(MfmSyncCommandType.Ok));
                Assert.Equal(MfmSyncCommandType.Ok, ((MfmSyncMessage)reopened.Receive()).CommandType);
                reopened.Close();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void FindNextAvailablePortSkipsAPortInUse()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The listener holds the port, so the next free port found from it must lie above
                // it.
                Assert.True(TcpPort.FindNextAvailablePort(port) > port);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Port 0 lets the OS choose the port, which the tests read back through server.IPEndPoint.
        /// </summary>
        private static TcpMessageServer StartEchoServer()
        {
            var server = new TcpMessageServer(IPAddress.Loopback, 0, new MfmSyncProtocol());
            server.Dispatcher = new ActionDispatcher((connection, message) => connection.Send(message));
            server.Start();
            return server;
        }
    }

    /// <summary>
    /// Hands each dispatched message to the given action.
    /// </summary>
    internal class ActionDispatcher : MessageDispatcher
    {
        private readonly Action<IMessageConnection, Message> _action;

        public ActionDispatcher(Action<IMessageConnection, Message> action)
        {
            _action = action;
        }

        /// <summary>
        /// Calls the action directly, with no queueing, on the thread that dispatches the message.
        /// </summary>
        public override void Dispatch(IMessageConnection connection, Message message)
        {
            _action(connection, message);
        }
    }
}
