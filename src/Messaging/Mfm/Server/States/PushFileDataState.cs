/*
 * Sends the whole content of the first sample file in one message and moves to
 * PushFileCompleteState when the peer answers UploadContinue.
 */
using System;
using System.IO;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class PushFileDataState : SyncState
    {
        public PushFileDataState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType,  MfmSyncCommandType.UploadContinue,
                             new PushFileCompleteState(this.Handler, this.Logger));
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            // The file is read entirely into memory, so its size sets the message size.
            if (File.Exists(context.SampleFiles[0]))
            {
                var bytes = File.ReadAllBytes(context.SampleFiles[0]);
                return new MfmSyncFileDataMessage(bytes, bytes.Length);
            }
            // If the path no longer exists, the state is set straight to IdleState and Offline is
            // returned instead of data.
            this.Handler.CurrentState = new IdleState(this.Handler, this.Logger);
            return new MfmSyncMessage(MfmSyncCommandType.Offline);
        }
    }
}
