/*
 * Answers the sync type request with SyncAll in an Upload context or SyncPush otherwise, then
 * branches on the mode and the sample queue.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class SyncTypeRequestedState : SyncState
    {
        public SyncTypeRequestedState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            // In upload mode only UploadRequest moves on, to UploadFileNameState; other messages
            // keep this state.
            if (context.OperationType == SyncOperationType.Upload)
            {
                this.SwitchState(message.CommandType, MfmSyncCommandType.UploadRequest, new UploadFileNameState(this.Handler, this.Logger));
                return;
            }
            // In download mode with files loaded, only SyncPush starts the push; other messages
            // keep this state.
            if (context.SampleFiles.Count > 0)
            {
                this.SwitchState(message.CommandType, MfmSyncCommandType.SyncPush, new PushFileRequestState(this.Handler, this.Logger));
                return;
            }
            // With no files to push, the state goes to IdleState whatever the message, e.g. a
            // download server with an empty list goes idle on the first message handled here.
            this.SwitchState(new IdleState(this.Handler, this.Logger));
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            if (context.OperationType != SyncOperationType.Upload)
            {
                return new MfmSyncMessage(MfmSyncCommandType.SyncPush);
            }
            return new MfmSyncMessage(MfmSyncCommandType.SyncAll);
        }
    }

}
