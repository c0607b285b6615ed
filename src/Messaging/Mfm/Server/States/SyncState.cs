/*
 * Base of the sync state machine. In HandleMessage each state decides whether an incoming message
 * moves the shared SyncStateHandler on, and GetResponseMessage offers the state's outgoing
 * message. Each state holds the handler so it can replace itself.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public abstract class SyncState
    {
        protected SyncStateHandler Handler { get; private set; }
        protected Action<string> Logger { get; private set; }

        protected SyncState(SyncStateHandler handler, Action<string> logger)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this.Handler = handler;
            this.Logger = logger;
        }

        public virtual MfmSyncMessage GetResponseMessage(SyncStateContext context)
        {
            return null;
        }

        public abstract void HandleMessage(SyncStateContext context, MfmSyncMessage message);

        /// <summary>
        /// Switches only when the types match. The &amp;&amp; short-circuits, so a mismatch neither
        /// logs nor changes state and returns false, which lets a caller try a second expected
        /// type.
        /// </summary>
        protected bool SwitchState(MfmSyncCommandType messageType, MfmSyncCommandType expectedMessageType,
                                   SyncState newState)
        {
            return messageType == expectedMessageType && this.SwitchState(newState);
        }

        protected bool SwitchState(SyncState newState)
        {
            // None of the states override ToString, so the log line carries the state's full type
            // name.
            this.Logger(string.Format("Switching to state: '{0}'", newState));
            this.Handler.CurrentState = newState;
            return true;
        }
    }
}
