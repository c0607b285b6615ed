/*
 * Runs MfmSyncClient over loopback TCP against MfmSyncServer, a bare TcpListener or a scripted
 * TcpMessageServer, and checks uploads, downloads and the error each failure is reported with.
 * Each test takes a free port or binds port 0 and starts the server before the client connects. It
 * stops the server in a finally block, so a failed assertion does not leave the port held.
 * WriteTempFile supplies the payloads, and received or downloaded names are compared, in order,
 * with the ones sent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RallaRia.Core.Messaging;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Errors;
using RallaRia.Core.Messaging.Mfm.Messages;
using RallaRia.Core.Messaging.Mfm.Server;
using RallaRia.Core.Messaging.Mfm.Server.States;
using RallaRia.Core.Messaging.Tcp;
using RallaRia.Core.Network;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class MfmSyncTests
    {
        [Fact]
        public void UploadDeliversEveryFileAndReportsProgress()
        {
            var received = new List<string>();
            var progress = new List<int>();
            // One 3-byte file and one 3000-byte file; the two sizes differ widely so the progress
            // check below shows what progress is counted in.
            string[] paths = { WriteTempFile(new byte[] { 1, 2, 3 }), WriteTempFile(new byte[3000]) };
            int port = TcpPort.FindNextAvailablePort();
            // The handler is called with each received file name, which the assertion below
            // expects to be the bare name in upload order.
            var server = MfmSyncServer.CreateUploadServer((s, name) => received.Add(name), port, null);
            server.Start();
            try
            {
                // Major version 1 is the one the server accepts; the theory below shows 0 and 2
                // being refused.
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    client.Upload(paths, (percent, name) => progress.Add(percent));
                }
            }
            finally
            {
                server.Stop();
            }
            // Path.GetFileName drops the temp folder, because the server reports names without the
            // client's directory.
            Assert.Equal(paths.Select(Path.GetFileName), received);
            // Progress counts files, not bytes: after the first of two files 1/2 gives 50, after
            // the second 100, though the first file holds only 3 of the 3003 bytes.
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void OneUploadServerTakesTenUploadsInARowFromNewClients()
        {
            var received = new List<string>();
            var sent = new List<string>();
            int port = TcpPort.FindNextAvailablePort();
            // The additions are locked because the handler runs on server threads rather than on
            // the test thread.
            var server = MfmSyncServer.CreateUploadServer((s, name) => { lock (received) received.Add(name); }, port, null);
            server.Start();
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    // The server keeps one state for all its clients: the next one connects once
                    // the last one's Bye has taken it back to idle.
                    Assert.True(SpinWait.SpinUntil(() => ((MfmSyncServerProtocol)server.Protocol).Handler.CurrentState is IdleState, 5000));
                    // Each file holds one distinct byte and gets its own temp name, so each of the
                    // ten uploads is a different file.
                    string path = WriteTempFile(new byte[] { (byte)i });
                    using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                    {
                        client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                        client.Upload(path);
                    }
                    sent.Add(Path.GetFileName(path));
                }
            }
            finally
            {
                server.Stop();
            }
            // All ten clients, connecting one after another, must land in order on the same server
            // instance without a restart.
            Assert.Equal(sent, received);
        }

        [Fact]
        public void DownloadWritesEverySampleFile()
        {
            string[] samples = { WriteTempFile(new byte[] { 4, 5 }), WriteTempFile(new byte[] { 6, 7, 8 }) };
            // The folder is a fresh random path that is not created here, so Download is expected
            // to write into a folder that does not exist yet.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            int port = TcpPort.FindNextAvailablePort();
            // The download server sends the files registered with LoadSampleFiles; here they are
            // loaded before Start, so they are present when the client asks.
            var server = MfmSyncServer.CreateDownloadServer(port, null);
            server.LoadSampleFiles(samples);
            server.Start();
            List<string> downloaded;
            try
            {
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    // ToList consumes the returned sequence inside the using block, before the
                    // client is disposed.
                    downloaded = client.Download(folder).ToList();
                }
            }
            finally
            {
                server.Stop();
            }
            // Each file keeps its own name under the target folder, in the order the server loaded
            // it, and its bytes are compared below.
            Assert.Equal(samples.Select(p => Path.Combine(folder, Path.GetFileName(p))), downloaded);
            for (int i = 0; i < samples.Length; i++)
            {
                Assert.Equal(File.ReadAllBytes(samples[i]), File.ReadAllBytes(downloaded[i]));
            }
        }

        [Fact]
        public void UploadThroughRandomizedChunksDeliversEveryFile()
        {
            var received = new List<string>();
            string[] paths = { WriteTempFile(new byte[] { 1 }), WriteTempFile(new byte[1500]) };
            var server = MfmSyncServer.CreateUploadServer((s, name) => received.Add(name), TcpPort.FindNextAvailablePort(), null);
            // The dispatcher is swapped before Start so it applies from the first connection; the
            // test relies on this one, built with true, for the randomized chunks in its name, and
            // both files must still arrive in order.
            server.Dispatcher = new MfmSyncMessageDispatcher(x => { }, true);
            server.Start();
            try
            {
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    // The port is read back from the server, because it was picked inline when the
                    // server was created.
                    client.Connect(new IPEndPoint(IPAddress.Loopback, server.IPEndPoint.Port));
                    client.Upload(paths);
                }
            }
            finally
            {
                server.Stop();
            }
            Assert.Equal(paths.Select(Path.GetFileName), received);
        }

        /// <summary>
        /// A client major version above the server's gives InvalidSoftwareResponseErrorInfo and one
        /// below gives VersionMismatchResponseErrorInfo. Both carry the
        /// InvalidSoftwareResponseError id and the same message, so only the ErrorInfo type tells
        /// them apart.
        /// </summary>
        [Theory]
        [InlineData(2, typeof(InvalidSoftwareResponseErrorInfo))]
        [InlineData(0, typeof(VersionMismatchResponseErrorInfo))]
        public void VersionMismatchEitherWayIsRefused(short major, System.Type errorInfoType)
        {
            int port = TcpPort.FindNextAvailablePort();
            var server = MfmSyncServer.CreateUploadServer((s, name) => { }, port, null);
            server.Start();
            try
            {
                using (var client = new MfmSyncClient(x => { }, major, "Tests"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    // Connect itself succeeds; the version is refused once Upload starts the
                    // exchange, which is where the exception is expected.
                    var e = Assert.Throws<MfmSyncException>(() => client.Upload(WriteTempFile(new byte[1])));
                    Assert.Equal(ErrorId.InvalidSoftwareResponseError, e.ErrorInfo.Id);
                    Assert.IsType(errorInfoType, e.ErrorInfo);
                    Assert.Contains("No display software available. Load the display software, then continue syncing.", e.Message);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ConnectWhereNothingListensGivesUnknownConnectionError()
        {
            using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
            {
                // Nothing listens on the port just found free, so the connect fails and the client
                // reports it as an MfmSyncException with UnknownConnectionError.
                var e = Assert.Throws<MfmSyncException>(() => client.Connect(new IPEndPoint(IPAddress.Loopback, TcpPort.FindNextAvailablePort())));
                Assert.Equal(ErrorId.UnknownConnectionError, e.ErrorInfo.Id);
                Assert.Contains("Unexpected error occurred during connection to display on network.", e.Message);
            }
        }

        [Fact]
        public void SilentServerGivesNoResponseReceivedError()
        {
            // Port 0 lets the OS pick a free port. The listener accepts the TCP connection but
            // never sends a byte, so the client's wait for a reply ends with
            // NoResponseReceivedError.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    client.Connect((IPEndPoint)listener.LocalEndpoint);
                    // Download is the call that waits for the server, so it throws here, not
                    // Connect.
                    var e = Assert.Throws<MfmSyncException>(() => client.Download(Path.GetTempPath()));
                    Assert.Equal(ErrorId.NoResponseReceivedError, e.ErrorInfo.Id);
                    Assert.Contains("No response received to request.", e.Message);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DownloadRefusesAFileNameOutsideTheFolder()
        {
            // The target folder sits two levels below temp, so if the client followed ../x.txt the
            // file would land in the random parent folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "inside");
            // A TcpMessageServer with fixed answers plays the display side, so the test controls
            // each reply, including a file name that climbs out of the folder.
            var server = new TcpMessageServer(IPAddress.Loopback, 0, new MfmSyncProtocol());
            // Each request command maps to the reply sent back. The chain walks the client through
            // version, identity and sync type to a push, an upload request and then the file name.
            var answers = new Dictionary<MfmSyncCommandType, Message>
            {
                { MfmSyncCommandType.VersionRequest, new MfmSyncVersionMessage(1, 1, 0) },
                { MfmSyncCommandType.DeviceIdentifierRequest, new MfmSyncDeviceIdentityMessage("device") },
                { MfmSyncCommandType.SyncTypeRequest, new MfmSyncMessage(MfmSyncCommandType.SyncPush) },
                { MfmSyncCommandType.SyncPush, new MfmSyncMessage(MfmSyncCommandType.UploadRequest) },
                { MfmSyncCommandType.UploadFileNameRequest, new MfmSyncFileNameMessage("../x.txt") },
            };
            server.Dispatcher = new ActionDispatcher((c, m) =>
            {
                Message answer;
                // Commands without an entry get no reply at all.
                if (answers.TryGetValue(((MfmSyncMessage)m).CommandType, out answer))
                {
                    c.Send(answer);
                }
            });
            // Each accepted connection is sent ConnectionReady before any request is answered.
            server.AsyncConnectionHandler = (s, e) => ((IMessageConnection)e.Connection).Send(new MfmSyncMessage(MfmSyncCommandType.ConnectionReady));
            server.Start();
            try
            {
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, server.IPEndPoint.Port));
                    var e = Assert.Throws<MfmSyncException>(() => client.Download(folder).ToList());
                    // The relative name is rejected as an invalid response rather than followed.
                    Assert.Equal(ErrorId.InvalidResponseError, e.ErrorInfo.Id);
                }
            }
            finally
            {
                server.Stop();
            }
            // No file may exist where ../x.txt would have resolved against the target folder.
            Assert.False(File.Exists(Path.Combine(folder, "..", "x.txt")));
        }

        /// <summary>
        /// Writes the bytes to a new, uniquely named temp file and returns its full path; the tests
        /// do not delete these files.
        /// </summary>
        internal static string WriteTempFile(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
