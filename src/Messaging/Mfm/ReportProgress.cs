namespace RallaRia.Core.Messaging.Mfm
{
    /// <summary>
    /// Told the share of the upload done, in percent, and the name of the file being sent.
    /// </summary>
    public delegate void ReportProgress(int percent, string fileName);
}
