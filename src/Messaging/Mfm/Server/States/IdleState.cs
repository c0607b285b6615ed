/*
 * Starting state of every handler and the state that ends a session; a VersionRequest begins the
 * handshake by moving to VersionRequestedState.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class IdleState : SyncState
    {
        public IdleState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.VersionRequest, new VersionRequestedState(this.Handler, this.Logger));
        }

        /// <summary>
        /// In a Download context the idle response is Offline; in an Upload context it is null, the
        /// base class's no-response value.
        /// </summary>
        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            if (context.OperationType != SyncOperationType.Download)
            {
                return null;
            }

            return new MfmSyncMessage(MfmSyncCommandType.Offline);
        }
    }
}
