namespace RallaRia.Core.Messaging.Mfm
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// The sync operations of a client of the MFM server.
    /// </summary>
    public interface IMfmSyncClient
    {
        void ConnectWithBroadcastDiscovery(int udpPort, int udpTimeout);

        void Connect(IPEndPoint endPoint);

        void Upload(string path);

        void Upload(ICollection<string> paths);

        void Upload(ICollection<string> paths, ReportProgress reportProgress);

        IEnumerable<string> Download(string directory);
    }
}
