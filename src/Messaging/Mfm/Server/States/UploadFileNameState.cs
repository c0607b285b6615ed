/*
 * Asks the peer for the name of the next file and moves to UploadFileDataState when the name
 * arrives.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class UploadFileNameState : SyncState
    {
        public UploadFileNameState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            // A message with the UploadFileName command must be an MfmSyncFileNameMessage, because
            // it is cast without a check; other commands are ignored.
            if (message.CommandType == MfmSyncCommandType.UploadFileName)
            {
                this.SwitchState(new UploadFileDataState(this.Handler, this.Logger, ((MfmSyncFileNameMessage)message).FileName));
            }
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return new MfmSyncMessage(MfmSyncCommandType.UploadFileNameRequest);
        }
    }
}
