/*
 * Sends the name of the first sample file and moves to PushFileDataState when the peer answers
 * UploadContinue.
 */
using System;
using System.IO;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class PushFileNameState : SyncState
    {
        public PushFileNameState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.UploadContinue, new PushFileDataState(this.Handler, this.Logger));
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            // Only the last path segment goes out, e.g. data/a.bin yields a.bin. SampleFiles has
            // an entry here because this state follows PushFileRequestState, which is entered only
            // when files remain.
            return new MfmSyncFileNameMessage(Path.GetFileName(context.SampleFiles[0]));
        }
    }
}
