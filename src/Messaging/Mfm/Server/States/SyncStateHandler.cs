/*
 * Holds the current sync state and the shared context. It forwards each incoming message to the
 * current state and asks that same state for the outgoing message. States move the session on by
 * setting CurrentState, so this handler is the one place the session's position is kept.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class SyncStateHandler
    {
        private SyncState _currentState;

        public SyncStateContext CurrentContext { get; internal set; }
        public FileReceivedDelegate FileReceived { get; private set; }

        /// <summary>
        /// With no callback a no-op is used, so handlers that never receive files need not pass
        /// one.
        /// </summary>
        public SyncStateHandler(SyncStateContext context, Action<string> logger) : this(context, logger, (s, f) => {})
        {
        }
        public SyncStateHandler(SyncStateContext context, Action<string> logger, FileReceivedDelegate fileReceived)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            if (fileReceived == null)
            {
                throw new ArgumentNullException("fileReceived");
            }

            // Every handler starts in IdleState, whatever the operation type.
            this.CurrentState = new IdleState(this, logger);
            this.CurrentContext = context;
            this.FileReceived = fileReceived;
        }

        public SyncState CurrentState
        {
            get { return this._currentState; }
            set
            {
                // Null is rejected so that HandleMessage and GetResponseMessage always have a
                // state to call.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                this._currentState = value;
            }
        }

        public void HandleMessage(MfmSyncMessage message)
        {
            if(message == null)
                throw new ArgumentNullException("message");

            this.CurrentState.HandleMessage(this.CurrentContext, message);
        }

        public MfmSyncMessage GetResponseMessage()
        {
            return this.CurrentState.GetResponseMessage(this.CurrentContext);
        }
    }
}
