/*
 * Runs a TCP listener on all local addresses that speaks the MFM sync protocol. In upload mode it
 * reports received files through a callback; in download mode it pushes loaded sample files to the
 * peer. The base server turns each accepted socket into a message connection. The server then
 * dispatches a ConnectionReady message for that connection so the exchange can begin. The protocol
 * kept here holds the state handler whose context LoadSampleFiles fills.
 */
using System.Net;
using System.Net.Sockets;
using RallaRia.Core.Messaging.Mfm.Messages;
using RallaRia.Core.Messaging.Mfm.Server.States;
using RallaRia.Core.Messaging.Tcp;
using RallaRia.Core.Network;

namespace RallaRia.Core.Messaging.Mfm.Server
{
    public class MfmSyncServer : TcpMessageServer
    {
        private readonly MfmSyncServerProtocol _protocol;

        public MfmSyncServer(MfmSyncServerProtocol protocol, int port) : this(protocol, port, null)
        {
        }

        public MfmSyncServer(MfmSyncServerProtocol protocol, int port, System.Action<string> logger) : base(IPAddress.Any, port, protocol, logger)
        {
            this._protocol = protocol;
            // Errors reported by the base server are reduced to their exception message and go to
            // the same logger as connection events.
            this.AppErrorHandler += (s, e) => this.LogMessage(e.Exception.Message);
            this.Dispatcher = new MfmSyncMessageDispatcher(logger);
        }

        protected override TcpConnection AcceptConnection(Socket socket)
        {
            var connection = base.AcceptConnection(socket);

            connection.ConnectionClosed +=
                (s, r) => this.LogMessage(string.Format("Connection from {0} now closed.", r));

            this.LogMessage(string.Format("Accepted connection from {0}", connection.RemoteEndPoint));
            
            // No bytes arrive for ConnectionReady; it is dispatched here, after the close handler
            // is attached, so the dispatcher sees the new connection as ready.
            this.Dispatcher.Dispatch(connection as IMessageConnection,
                                     new MfmSyncMessage(MfmSyncCommandType.ConnectionReady));
            return connection;
        }

        public void LoadSampleFiles(System.Collections.Generic.ICollection<string> files)
        {
            // A null or empty collection leaves the current list as it is rather than clearing it.
            if (files == null || files.Count == 0)
            {
                return;
            }
            // The files are copied into a new list, so later changes to the caller's collection do
            // not reach the push states, which remove entries as they send them.
            this._protocol.Handler.CurrentContext.SampleFiles = new System.Collections.Generic.List<string>(files);
        }

        public static MfmSyncServer CreateUploadServer(FileReceivedDelegate fileReceived)
        {
            return CreateUploadServer(fileReceived, MfmSyncClient.MfmServerUploadPort, null);
        }

        public static MfmSyncServer CreateUploadServer(FileReceivedDelegate fileReceived, int port, System.Action<string> logger)
        {
            return new MfmSyncServer(new MfmSyncUploadProtocol(fileReceived), port, logger);
        }

        public static MfmSyncServer CreateDownloadServer()
        {
            return CreateDownloadServer(MfmSyncClient.MfmServerDownloadPort, null);
        }

        public static MfmSyncServer CreateDownloadServer(int port, System.Action<string> logger)
        {
            return new MfmSyncServer(new MfmSyncDownloadProtocol(), port, logger);
        }
    }
}
