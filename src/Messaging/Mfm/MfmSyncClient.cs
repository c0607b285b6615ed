namespace RallaRia.Core.Messaging.Mfm
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Core.Network;
    using Errors;
    using RallaRia.Core.Messaging.Mfm.Messages;
    using Tcp;
    using System.IO;

    /// <include file="../Documention.xml" path="documentation/class[@name='MfmSyncClient']/*" />
    public class MfmSyncClient : IMfmSyncClient, IDisposable
    {
        /// <summary>
        /// Port constant for the upload service; clients can pass it to Connect or
        /// ConnectWithBroadcastDiscovery.
        /// </summary>
        public const int MfmServerUploadPort = 9002;
        public const int MfmServerDownloadPort = 9003;
        private short _currentMajor;
        private QueuedTcpMessageConnection _connection;
        private readonly Action<string> _logger;
        private bool _disposed;
        private string _softwareName;
       private string _deviceIdentifier = string.Empty;

        /// <summary>
        /// Finalizer releasing the resources held by this instance.
        /// </summary>
        ~MfmSyncClient()
        {
            // Do not re-create Dispose clean-up code here.
            Dispose(false);
        }

        /// <summary>
        /// Creates an instance of <see cref="MfmSyncClient"/>.
        /// </summary>
        public MfmSyncClient()
        {
        }

        /// <summary>
        /// Creates a constructer for this instance
        /// </summary>
        /// <param name="logger">This is the log Action</param>
        /// <param name="versionMajorBitNumber"> the current major version number for a MFM software</param>
        /// <param name="softwareName"> this is the name of the software</param>
        public MfmSyncClient(Action<string> logger, short versionMajorBitNumber, string softwareName)
        {
            _logger = logger;
            _currentMajor = versionMajorBitNumber;
            _softwareName = softwareName;
        }

        /// <summary>
        /// The current software version going up to the server
        /// </summary>  
        public short CurrentMajor
        {
            get { return _currentMajor; }
        }

        /// <summary>
        /// Returns a boolean of the TCP connection
        /// </summary>  
        public bool IsConnected
        {
            // False until a connect has succeeded, because _connection stays null before that.
            get { return _connection != null && _connection.IsActive; }
        }

        /// <summary>
        /// return the ip address of the connection
        /// </summary>
        public IPEndPoint EndPoint
        {
            // Valid only after a successful connect; before that _connection is null and this
            // throws.
            get { return (IPEndPoint)_connection.RemoteEndPoint; }
        }
        /// <summary>
        /// Serial number of the server.
        /// </summary>
        public string Identity
        {
            // Empty until a handshake has read the device identifier. The value is kept after the
            // connection closes.
            get { return _deviceIdentifier; }
        }
        /// <summary>
        /// Connects to a UDP server indicated by the port and a timeout
        /// </summary>
        /// <param name="udpPort">port to open assuming a TCP to UDP pair is at this port</param>
        /// <param name="udpTimeout">timeout to wait for the UDP broadcast</param>
        public void ConnectWithBroadcastDiscovery(int udpPort, int udpTimeout)
        {
            try
            {
                // A null result is treated as no server found and becomes NoAddressFoundErrorInfo
                // below.
                IPAddress ipAddress = UdpUtil.FindListener(udpPort, udpTimeout);

                if (ipAddress == null)
                {
                    throw new NoAddressFoundException();
                }

                // The TCP connection uses the same port number that was used for the UDP
                // discovery.
                DoConnect(new IPEndPoint(ipAddress, udpPort));
            }
            catch (MfmSyncException)
            {
                // MfmSyncException is rethrown unchanged so its ErrorInfo is not wrapped again by
                // the catch-all below. This catch must stay first.
                throw;
            }
            catch (TimeLimitException x)
            {
                throw new MfmSyncException(new ConnectionTimeoutErrorInfo(), x);
            }
            catch (NoAddressFoundException x)
            {
                throw new MfmSyncException(new NoAddressFoundErrorInfo(), x);
            }
            catch (Exception x)
            {
                // Only this unexpected path writes to the Windows event log before wrapping.
                EventLog.WriteEntry("Apex Mobile Farm Manager", x.ToString());
                throw new MfmSyncException(new UnknownConnectionErrorInfo(x), x);
            }
        }
        /// <summary>
        /// Connects to a sever listening for connections at the tcp endPoint
        /// </summary>
        /// <param name="endPoint">Endpoint of the server</param>
        public void Connect(IPEndPoint endPoint)
        {
            try
            {
                DoConnect(endPoint);
            }
            catch (MfmSyncException)
            {
                throw;
            }
            catch (Exception x)
            {
                throw new MfmSyncException(new UnknownConnectionErrorInfo(x), x);
            }
        }

        /// <summary>
        /// Uploads a single file at the specified path to the server
        /// </summary>
        /// <param name="path">Path of the file to send to the server</param>
        public void Upload(string path)
        {
            Upload(new List<string> { path });
        }
        /// <summary>
        /// uploads only some of the files in a folder.
        /// </summary>
        /// <param name="paths"> paths of the files to upload to the server</param>
        public void Upload(ICollection<string> paths)
        {
            Upload(paths, null);
        }

        /// <summary>
        /// Overload with the same params as the base.Upload(paths), and an action to report the progress
        /// </summary>
        /// <param name="paths">paths of the files to upload to the server</param>
        /// <param name="reportProgress">the action to report te progress</param>
        public void Upload(ICollection<string> paths, ReportProgress reportProgress)
        {
            try
            {
                // Any non-sync exception, such as file IO or socket errors, is reported as
                // UnknownSyncErrorInfo.
                DoUpload(paths, reportProgress);
            }
            catch (MfmSyncException)
            {
                throw;
            }
            catch (Exception x)
            {
                throw new MfmSyncException(new UnknownSyncErrorInfo(x), x);
            }
        }
        /// <summary>
        /// Downloads all the files found in the servers directory
        /// </summary>
        /// <param name="directory">the location to download the files to</param>
        /// <returns></returns>
        public IEnumerable<string> Download(string directory)
        {
            try
            {
                return DoDownload(directory);
            }
            catch (MfmSyncException)
            {
                throw;
            }
            catch (Exception x)
            {
                throw new MfmSyncException(new UnknownSyncErrorInfo(x), x);
            }
        }
        /// <summary>
        /// Closes the TCP connection
        /// </summary>
        public void Close()
        {
            Dispose();
        }
        /// <summary>
        /// Releases the resources held by this instance of MfmSyncClient
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// aactual opening of a TCP socket
        /// </summary>
        /// <param name="endPoint">the endPoint of the server to connect to</param>
        private void DoConnect(EndPoint endPoint)
        {
            // The address family comes from the endpoint, so IPv6 endpoints work as well as IPv4.
            Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(endPoint);
            }
            catch
            {
                // A server that refuses or cannot be reached leaves no socket open.
                socket.Close();
                throw;
            }
            _connection = CreateConnection(socket);
        }
        /// <summary>
        /// Action to create a new QueueTcpMessageConnection 
        /// </summary>
        /// <param name="socket">the socket to connect to</param>
        /// <returns>TCP connection instance of the specific TCP server</returns>
        private QueuedTcpMessageConnection CreateConnection(Socket socket)
        {
            // sets an event wait handle
            return new QueuedTcpMessageConnection(socket, new MfmSyncProtocol(), new ManualResetEvent(false), _logger);
        }
        
        /// <summary>
        /// Performs the handshake and sends the files one by one to the server
        /// </summary>
        /// <param name="paths">paths of the files to upload to the server</param>
        /// <param name="reportProgress">the action to report the progress, may be null</param>
        private void DoUpload(ICollection<string> paths, ReportProgress reportProgress)
        {
            // An empty list returns before the handshake, so nothing is sent on the connection.
            if (paths.Count == 0)
            {
                return;
            }
            // The handshake must come first. The sync type request that follows accepts either
            // SyncAll or SyncRecent, and both lead to the same upload loop.
            InitiateHandshake();
            // this is sending the sync type request to the receiver
            DoTransaction(MfmSyncCommandType.SyncTypeRequest, new[] {MfmSyncCommandType.SyncAll, MfmSyncCommandType.SyncRecent});
            int fileNumber = 1;
            // getting the progress percent done
            double progressPercent = 100.0 / paths.Count;
            foreach (string path in paths)
            {
                // the report progress defined by the caller will get called.
                if (reportProgress != null)
                {
                    reportProgress(Convert.ToInt32(progressPercent*fileNumber),
                                   Path.GetFileNameWithoutExtension(path));
                }
                // Per-file exchange: UploadRequest gets UploadFileNameRequest, the name gets
                // UploadContinue, and each data chunk gets UploadContinue.
                DoTransaction(MfmSyncCommandType.UploadRequest, MfmSyncCommandType.UploadFileNameRequest);
                // Only the file name is sent, never the local directory.
                DoTransaction(new MfmSyncFileNameMessage(Path.GetFileName(path)), MfmSyncCommandType.UploadContinue);
                using (
                    FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Chunks are at most 1024 bytes. bytesRead limits each message to the bytes
                    // actually read, so a short last chunk carries no stale bytes. An empty file
                    // sends no data messages.
                    byte[] buffer = new byte[1024];
                    int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        DoTransaction(new MfmSyncFileDataMessage(buffer, bytesRead), MfmSyncCommandType.UploadContinue);
                        bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    }
                    MfmSyncMessage response;
                    // UploadComplete is sent again after any other sync reply. The loop ends only
                    // on UploadReceived or when a receive throws.
                    do
                    {
                        response = DoTransaction<MfmSyncMessage>(new MfmSyncMessage(MfmSyncCommandType.UploadComplete));
                    } while (response.CommandType != MfmSyncCommandType.UploadReceived);
                }
                fileNumber++;
            }
            // Bye is sent without waiting for a reply.
            SendMessage(new MfmSyncMessage(MfmSyncCommandType.Bye));
        }
        /// <summary>
        /// Performs the handshake and receives the files pushed by the server
        /// </summary>
        /// <param name="directory">the location to download the files to</param>
        /// <returns>the paths of the downloaded files</returns>
        private IEnumerable<string> DoDownload(string directory)
        {
            List<string> files = new List<string>();
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            InitiateHandshake();
            // Download requires the SyncPush answer. Sending SyncPush then starts the push, and
            // each file is announced with UploadRequest.
            DoTransaction(MfmSyncCommandType.SyncTypeRequest, MfmSyncCommandType.SyncPush);              
            MfmSyncMessage message = DoTransaction<MfmSyncMessage>(new MfmSyncMessage(MfmSyncCommandType.SyncPush));
            // The first reply that is not UploadRequest ends the loop, and the files received so
            // far are returned.
            while (message.CommandType == MfmSyncCommandType.UploadRequest)
            {
                MfmSyncMessage fileNameRequest = new MfmSyncMessage(MfmSyncCommandType.UploadFileNameRequest);
                MfmSyncFileNameMessage fileNameMessage = DoTransaction<MfmSyncFileNameMessage>(fileNameRequest);
                string path = Path.Combine(directory, fileNameMessage.FileName);
                // Rejects names that resolve outside the directory, such as "..\x.txt" or an
                // absolute path, which Path.Combine returns as is.
                if (!IsInDirectory(directory, path))
                {
                    throw new MfmSyncException(new InvalidResponseErrorInfo(fileNameRequest, fileNameMessage));
                }
                // FileMode.Create overwrites an existing file with the same name.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    SendMessage(new MfmSyncMessage(MfmSyncCommandType.UploadContinue));
                    // The first reply is read untyped because it is either a data chunk or, for an
                    // empty file, UploadComplete directly.
                    Message response = _connection.Receive();
                    MfmSyncMessage continueMessage = new MfmSyncMessage(MfmSyncCommandType.UploadContinue);
                    while (response is MfmSyncFileDataMessage)
                    {
                        byte[] data = ((MfmSyncFileDataMessage)response).Data;
                        stream.Write(data, 0, data.Length);
                        // Each chunk is acknowledged with UploadContinue. The reply is either the
                        // next chunk or the end marker.
                        response = DoTransaction<MfmSyncMessage>(continueMessage);
                    }
                    if(!IsCommandType(response, MfmSyncCommandType.UploadComplete))
                    {
                        throw new MfmSyncException(new InvalidResponseErrorInfo(continueMessage, response as MfmSyncMessage));
                    }
                    // The UploadReceived reply decides whether another file follows.
                    message = DoTransaction<MfmSyncMessage>(new MfmSyncMessage(MfmSyncCommandType.UploadReceived));
                }
                // A path is added only after its file has been fully received and acknowledged.
                files.Add(path);
            }
            return files;
        }
        /// <summary>
        /// Action to complete the handshake between the server and the client
        /// </summary>
        private void InitiateHandshake()
        {
            // Nothing is sent here. The server speaks first with ConnectionReady, and the Idle
            // message only serves as the last message in an error report.
            MfmSyncMessage requestMessage = new MfmSyncMessage(MfmSyncCommandType.Idle);
            MfmSyncMessage message = ReceiveMessage<MfmSyncMessage>(requestMessage);
            if (message.CommandType != MfmSyncCommandType.ConnectionReady)
            {
                throw new MfmSyncException(new InvalidResponseErrorInfo(requestMessage, message));
            }
            MfmSyncVersionMessage version = DoTransaction<MfmSyncVersionMessage>(new MfmSyncMessage(MfmSyncCommandType.VersionRequest));
            // Major versions must match exactly. Fail is sent before throwing so the server learns
            // of the mismatch. A newer server yields VersionMismatch for this software, and an
            // older one yields InvalidSoftware with the server version.
            if (version.Major != _currentMajor)
            {
                SendMessage(new MfmSyncMessage(MfmSyncCommandType.Fail));
                if (version.Major > _currentMajor)
                {
                    throw new MfmSyncException(new VersionMismatchResponseErrorInfo(_softwareName));
                }
                if (version.Major < _currentMajor)
                {
                    throw new MfmSyncException(new InvalidSoftwareResponseErrorInfo(version.Version));
                }
            }
            // Ok acknowledges the version before the identity is requested.
            SendMessage(new MfmSyncMessage(MfmSyncCommandType.Ok));
            MfmSyncDeviceIdentityMessage identityMessage = DoTransaction<MfmSyncDeviceIdentityMessage>(new MfmSyncMessage(MfmSyncCommandType.DeviceIdentifierRequest));
            _deviceIdentifier = identityMessage.Identity;
            // This final Ok ends the handshake. The caller's sync type request comes next.
            SendMessage(new MfmSyncMessage(MfmSyncCommandType.Ok));
        }
        /// <summary>
        /// Sends a message across the connection to the server
        /// </summary>
        /// <param name="message">The message to be sent</param>
        private void SendMessage(Message message)
        {
            _connection.Send(message);
        }
        /// <summary>
        /// Action for d a force message exchange eg. send message and receive the appropriate response
        /// </summary>
        /// <typeparam name="T">Message type to send and receive</typeparam>
        /// <param name="message">Message to be sent</param>
        /// <returns>the response message</returns>
        private T DoTransaction<T>(MfmSyncMessage message) where T : Message
        {
            SendMessage(message);
            // The sent message is passed on so an error can name the message the bad reply
            // answered.
            return ReceiveMessage<T>(message);
        }
        /// <summary>
        /// Performs wait for a response to a message and error handling
        /// </summary>
        /// <typeparam name="T">The type of message to return</typeparam>
        /// <param name="lastMessage">The last message in the exchange</param>
        /// <returns>The response message typed by parameter type T</returns>
        private T ReceiveMessage<T>(MfmSyncMessage lastMessage) where T : Message
        {
            Message message;
            try
            {
                message = _connection.Receive();
            }
            catch (TimeLimitException)
            {
                // The error reports the receive timeout configured on the connection.
                throw new MfmSyncException(new NoResponseReceivedErrorInfo(_connection.MessageReceiveTimeout));
            }

            if (!(message is T))
            {
                // If the reply is not a sync message, the error info gets null for the response.
                throw new MfmSyncException(new InvalidResponseErrorInfo(lastMessage, message as MfmSyncMessage));
            }
            return message as T;
        }
        /// <summary>
        /// Wrapper for doing a transaction with any response type in the allowed response type list
        /// </summary>
        /// <param name="message">the message to send</param>
        /// <param name="responseTypes">All the list of allowable response types</param>
        private void DoTransaction(MfmSyncMessage message, ICollection<MfmSyncCommandType> responseTypes)
        {
            MfmSyncMessage response = DoTransaction<MfmSyncMessage>(message);
            // Any collection works here; callers pass either an array or a single-item list.
            if (!responseTypes.Contains(response.CommandType))
            {
                throw new MfmSyncException(new InvalidResponseErrorInfo(message, response));
            }
        }
        /// <summary>
        /// Wrapper for doing a transaction with a single response type
        /// </summary>
        /// <param name="message">The message to send</param>
        /// <param name="responseType">The acceptable response to receive</param>
        private void DoTransaction(MfmSyncMessage message, MfmSyncCommandType responseType)
        {
            DoTransaction(message, new List<MfmSyncCommandType> { responseType });
        }
        /// <summary>
        /// Overload of response expertation based on command type rather than the more generic message refference
        /// </summary>
        /// <param name="commandType">The command type of the message to send</param>
        /// <param name="responseType">The command type of the response to expect</param>
        private void DoTransaction(MfmSyncCommandType commandType, MfmSyncCommandType responseType)
        {
            DoTransaction(new MfmSyncMessage(commandType), responseType);
        }
        /// <summary>
        /// Overload of response expertation based on command type rather than the more generic message refference
        /// </summary>
        /// <param name="commandType">The command type of the message to send</param>
        /// <param name="responseTypes">The acceptable command types of the response to expect</param>
        private void DoTransaction(MfmSyncCommandType commandType, ICollection<MfmSyncCommandType> responseTypes)
        {
            DoTransaction(new MfmSyncMessage(commandType), responseTypes);
        }
        
        /// <summary>
        /// Performs disposes of system resources using the dispose pattern
        /// </summary>
        /// <param name="disposing"> Pattern restriction to use when disposing </param>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (disposing && !_disposed)
            {
                // _connection is null if no connect ever succeeded. The finalizer path does not
                // touch it.
                if (_connection != null)
                {
                    _connection.Close();
                }
            }
            // Indicate that the instance has been disposed.
            _disposed = true;
        }
        /// <summary>
        /// checks if the passed in message is either a sync message type or not
        /// </summary>
        /// <param name="message">the actually passed in message</param>
        /// <param name="commandType">the command type to compare against</param>
        /// <returns></returns>
        private static bool IsCommandType(Message message, MfmSyncCommandType commandType)
        {
            // Returns false for non-sync messages instead of failing on the cast.
            return (message is MfmSyncMessage) && ((MfmSyncMessage)message).CommandType == commandType;
        }
        /// <summary>
        /// checks if the path lies inside the directory
        /// </summary>
        /// <param name="directory">the directory the path has to stay in</param>
        /// <param name="path">the path to check</param>
        /// <returns>true if the path lies inside the directory</returns>
        private static bool IsInDirectory(string directory, string path)
        {
            // GetFullPath resolves ".." segments before the prefix test.
            string basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops "C:\data" from matching "C:\data2\x".
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The length check rejects a path equal to the directory itself, such as an empty file
            // name. The comparison ignores case.
            return fullPath.Length > basePath.Length &&
                   fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
