/*
 * Builds a server protocol whose state handler starts in an Upload context and reports each
 * received file through the given callback.
 */
using RallaRia.Core.Messaging.Mfm.Server.States;

namespace RallaRia.Core.Messaging.Mfm.Server
{
    public class MfmSyncUploadProtocol : MfmSyncServerProtocol
    {
        /// <summary>
        /// A no-op logger is supplied because the state classes throw ArgumentNullException on a
        /// null logger.
        /// </summary>
        public MfmSyncUploadProtocol(FileReceivedDelegate fileReceived) : this(fileReceived, x => { })
        {
        }

        public MfmSyncUploadProtocol(FileReceivedDelegate fileReceived, System.Action<string> logger)
            : base(new SyncStateHandler(new SyncStateContext(SyncOperationType.Upload), logger, fileReceived))
        {
        }

        public override string Name
        {
            get { return "MFM Sync Upload Protocol"; }
        }
    }
}
