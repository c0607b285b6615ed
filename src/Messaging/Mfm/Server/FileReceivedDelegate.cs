namespace RallaRia.Core.Messaging.Mfm.Server
{
    /// <summary>
    /// Told the name of each file that an upload completed.
    /// </summary>
    public delegate void FileReceivedDelegate(object sender, string fileName);
}
