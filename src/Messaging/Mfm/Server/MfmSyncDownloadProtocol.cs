namespace RallaRia.Core.Messaging.Mfm.Server
{
    using System;
    using Messages;
    using States;
    using Util;

    /// <include file="../../Documention.xml" path="documentation/class[@name='MfmSyncServerProtocol']/*" />
    public abstract class MfmSyncServerProtocol : MfmSyncProtocol
    {
        /// <summary>
        /// Get the Sync state handler in the context of this instance
        /// </summary>
        public SyncStateHandler Handler { get; private set; }

        /// <summary>
        /// Constructs a MFM sync server with a sync state handler in the context of the desired Operation type
        /// </summary>
        /// <param name="handler">the client Sync State Handler</param>
        protected MfmSyncServerProtocol(SyncStateHandler handler)
        {
            // Every message read by this instance goes to this one handler.
            Handler = handler;
        }
        /// <summary>
        /// reads the incoming message handles the state and sets the response
        /// </summary>
        /// <param name="reader">JdBinaryReader to use to parse the message</param>
        /// <param name="bufferLength">Message length in bytes</param>
        /// <returns>the message packet response</returns>
        protected override Message ReadMessage(IO.JdBinaryReader reader, int bufferLength)
        {
            // The parsed incoming message is not returned. ReadMessage yields the handler's
            // response instead, which is the message to send back.
            Message message = base.ReadMessage(reader, bufferLength);
            // Non-sync messages skip the handler but still receive the handler's current response.
            if (message is MfmSyncMessage)
            {
                Handler.HandleMessage((MfmSyncMessage)message);
            }
            return Handler.GetResponseMessage();
        }
    }
}
namespace RallaRia.Core.Messaging.Mfm.Server
{
    using System;
    using States;

    public class MfmSyncDownloadProtocol : MfmSyncServerProtocol
    {
        /// <summary>
        /// A no-op logger, so the handler is never given a null logger.
        /// </summary>
        public MfmSyncDownloadProtocol() : this(x => { })
        {
        }
        /// <summary>
        /// The state context is fixed to the Download operation type.
        /// </summary>
        public MfmSyncDownloadProtocol(Action<string> logger)
            : base(new SyncStateHandler(new SyncStateContext(SyncOperationType.Download), logger))
        {           
        }
        /// <summary>
        /// Defines the Sync Protocol name
        /// </summary>
        /// <returns>Name</returns>
        public override string Name
        {
            get { return "MFM Sync Download Protocol"; }
        }
    }
}
