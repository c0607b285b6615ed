/*
 * Tells the two directions a sync operation can take: upload or download.
 */
namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public enum SyncOperationType
    {
        Upload,
        Download
    }
}
