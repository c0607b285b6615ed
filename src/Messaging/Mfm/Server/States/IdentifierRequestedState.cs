/*
 * Answers a device identifier request with a fixed identity message, and waits for Ok to move to
 * IdentifierAcceptedState; any other message keeps this state.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class IdentifierRequestedState : SyncState
    {
        public IdentifierRequestedState(SyncStateHandler handler, Action<string> logger)
            : base(handler, logger)
        {
        }

        public override void HandleMessage(SyncStateContext context, MfmSyncMessage message)
        {
            this.SwitchState(message.CommandType, MfmSyncCommandType.Ok, new IdentifierAcceptedState(this.Handler, this.Logger));
        }

        /// <summary>
        /// The identity string is a constant, so it is the same for every connection and context.
        /// </summary>
        public override MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return new MfmSyncDeviceIdentityMessage("Android:SAMSUNG;SGH-T999;4.1.2:90:18:7C:91:D0:47");
        }
    }
}
