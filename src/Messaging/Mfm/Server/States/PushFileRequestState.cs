/*
 * Opens the push of one file by answering UploadRequest, then waits for UploadFileNameRequest to
 * move to PushFileNameState. SyncTypeRequestedState and PushFileCompleteState both switch here
 * only while SampleFiles has entries.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class PushFileRequestState : SyncState
    {
        public PushFileRequestState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.UploadFileNameRequest,
                             new PushFileNameState(this.Handler, this.Logger));
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return new MfmSyncMessage(MfmSyncCommandType.UploadRequest);
        }
    }
}
