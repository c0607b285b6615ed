/*
 * Answers UploadContinue until the peer signals UploadComplete for the file whose name the
 * previous state captured.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class UploadFileDataState : SyncState
    {
        /// <summary>
        /// The name comes from the peer's file name message and is passed unchanged to the
        /// callback.
        /// </summary>
        private readonly string _fileName;

        public UploadFileDataState(SyncStateHandler handler, Action<string> logger, string fileName)
            : base(handler, logger)
        {
            this._fileName = fileName;
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            if (message.CommandType == MfmSyncCommandType.UploadComplete)
            {
                // The callback runs before the switch, so if it throws the state stays here. The
                // state itself is passed as sender.
                this.Logger(string.Format("Received '{0}'", this._fileName));
                this.Handler.FileReceived(this, this._fileName);
                this.SwitchState(new UploadFileCompleteState(this.Handler, this.Logger));
            }
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return new MfmSyncMessage(MfmSyncCommandType.UploadContinue);
        }
    }
}
