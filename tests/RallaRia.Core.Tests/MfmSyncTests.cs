using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Server;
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
            string[] paths = { WriteTempFile(new byte[] { 1, 2, 3 }), WriteTempFile(new byte[3000]) };
            int port = TcpPort.FindNextAvailablePort();
            var server = MfmSyncServer.CreateUploadServer((s, name) => received.Add(name), port, null);
            server.Start();
            try
            {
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
            Assert.Equal(paths.Select(Path.GetFileName), received);
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void DownloadWritesEverySampleFile()
        {
            string[] samples = { WriteTempFile(new byte[] { 4, 5 }), WriteTempFile(new byte[] { 6, 7, 8 }) };
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            int port = TcpPort.FindNextAvailablePort();
            var server = MfmSyncServer.CreateDownloadServer(port, null);
            server.LoadSampleFiles(samples);
            server.Start();
            List<string> downloaded;
            try
            {
                using (var client = new MfmSyncClient(x => { }, 1, "Tests"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    downloaded = client.Download(folder).ToList();
                }
            }
            finally
            {
                server.Stop();
            }
            Assert.Equal(samples.Select(p => Path.Combine(folder, Path.GetFileName(p))), downloaded);
            for (int i = 0; i < samples.Length; i++)
            {
                Assert.Equal(File.ReadAllBytes(samples[i]), File.ReadAllBytes(downloaded[i]));
            }
        }

        private static string WriteTempFile(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
