/*
 * Runs both halves of the sync library end to end on the loopback interface. The arguments split
 * into files and a target folder. An upload server collects each file name its callback reports,
 * and a download server is loaded with the same files. One client sends the files to the upload
 * server while printing progress, then the collected names are printed, and a second client
 * fetches from the download server into the folder. Both servers are stopped in the finally block,
 * so a failed transfer still stops them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Server;
using RallaRia.Core.Network;

namespace Example
{
    /// <summary>
    /// Uploads the given files to a local upload server, then downloads them again from a local
    /// download server into the given folder.
    /// Usage: Example.exe FILE... FOLDER
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than two arguments there is no file to send.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe FILE... FOLDER");
                return 2;
            }
            // All but the last argument are files, so "a.txt b.txt out" sends a.txt and b.txt and
            // downloads into out.
            List<string> files = args.Take(args.Length - 1).ToList();
            string folder = args[args.Length - 1];

            // The upload server's callback fills this list, and it is read only after the first
            // client is disposed.
            var received = new List<string>();
            MfmSyncServer uploadServer = MfmSyncServer.CreateUploadServer((sender, name) => received.Add(name), TcpPort.FindNextAvailablePort(), null);
            uploadServer.Start();
            MfmSyncServer downloadServer = MfmSyncServer.CreateDownloadServer(TcpPort.FindNextAvailablePort(), null);
            downloadServer.LoadSampleFiles(files);
            downloadServer.Start();
            try
            {
                using (var client = new MfmSyncClient(null, 1, "Example"))
                {
                    // Only the server's port is taken; the client always connects over loopback.
                    client.Connect(new IPEndPoint(IPAddress.Loopback, uploadServer.IPEndPoint.Port));
                    client.Upload(files, (percent, name) => Console.WriteLine("progress {0}% {1}", percent, name));
                }
                foreach (string name in received)
                {
                    Console.WriteLine("received {0}", name);
                }

                using (var client = new MfmSyncClient(null, 1, "Example"))
                {
                    client.Connect(new IPEndPoint(IPAddress.Loopback, downloadServer.IPEndPoint.Port));
                    foreach (string path in client.Download(folder))
                    {
                        Console.WriteLine("downloaded {0}", path);
                    }
                }
            }
            finally
            {
                uploadServer.Stop();
                downloadServer.Stop();
            }
            return 0;
        }
    }
}
