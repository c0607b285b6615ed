/*
 * Follows an accepted version exchange and sends nothing itself; it moves to
 * IdentifierRequestedState when the peer asks for the device identifier and ignores other
 * messages.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class VersionAcceptedState : SyncState
    {
        public VersionAcceptedState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.DeviceIdentifierRequest,
                             new IdentifierRequestedState(this.Handler, this.Logger));
        }
    }
}
