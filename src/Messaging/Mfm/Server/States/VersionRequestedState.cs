/*
 * Answers the version request with fixed version numbers. The peer's Ok continues the handshake at
 * VersionAcceptedState, Fail drops back to IdleState, and any other reply leaves this state
 * waiting.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class VersionRequestedState : SyncState
    {
        public VersionRequestedState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            if(!this.SwitchState(message.CommandType,  MfmSyncCommandType.Ok,
                             new VersionAcceptedState(this.Handler, this.Logger)))
            {
                this.SwitchState(message.CommandType, MfmSyncCommandType.Fail, new IdleState(this.Handler, this.Logger));
            }
        }

        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            // The same three numbers go out in every session.
            return new MfmSyncVersionMessage(1,1,0);
        }
    }
}
