/*
 * Confirms one received file with UploadReceived and waits for the peer either to start another
 * upload or to end the session.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class UploadFileCompleteState : SyncState
    {
        public UploadFileCompleteState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            // UploadRequest loops back to UploadFileNameState for the next file. Bye is tried only
            // when the message is not UploadRequest, and it returns to IdleState; anything else
            // keeps this state.
            if(!this.SwitchState(message.CommandType, MfmSyncCommandType.UploadRequest, new UploadFileNameState(this.Handler, this.Logger)))
            {
                this.SwitchState(message.CommandType, MfmSyncCommandType.Bye, new IdleState(this.Handler, this.Logger));
            }
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return new MfmSyncMessage(MfmSyncCommandType.UploadReceived);
        }
    }

}
