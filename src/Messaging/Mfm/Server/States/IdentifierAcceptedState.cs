/*
 * Waits after the device identity was accepted: a SyncTypeRequest moves on to
 * SyncTypeRequestedState, any other message leaves the state unchanged, and no response is
 * produced.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class IdentifierAcceptedState : SyncState
    {
        public IdentifierAcceptedState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.SyncTypeRequest, new SyncTypeRequestedState(this.Handler, this.Logger));
        }
    }
}
