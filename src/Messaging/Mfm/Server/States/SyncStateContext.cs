/*
 * Per-handler data the states share: the queue of files still to push, which the push states read
 * and remove at its head, and the upload or download mode, fixed at construction.
 */
using System.Collections.Generic;

namespace RallaRia.Core.Messaging.Mfm.Server.States
{
    public class SyncStateContext
    {
        public IList<string> SampleFiles { get; set; }
        public SyncOperationType OperationType { get; private set; }

        public SyncStateContext(SyncOperationType operationType)
        {
            this.SampleFiles = new List<string>();
            this.OperationType = operationType;
        }
    }
}
