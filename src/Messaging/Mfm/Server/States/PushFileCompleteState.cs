/*
 * Ends the push of one file: its response drops the sent file from the head of SampleFiles and
 * returns UploadComplete.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class PushFileCompleteState : SyncState
    {
        public PushFileCompleteState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            // The count is how many files remain after the response removed the sent one. With two
            // loaded, one remains and the push loops to PushFileRequestState whatever the message.
            // With one loaded, none remain and only UploadReceived leads to IdleState.
            if (context.SampleFiles.Count == 0)
            {
                this.SwitchState(message.CommandType, MfmSyncCommandType.UploadReceived, new IdleState(this.Handler, this.Logger));
                return;
            }

            this.SwitchState(new PushFileRequestState(this.Handler, this.Logger));
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            if (context.SampleFiles.Count > 0)
            {
                context.SampleFiles.RemoveAt(0);
            }
            return new MfmSyncMessage(MfmSyncCommandType.UploadComplete);
        }
    }
}
