/*
 * Base state for a connection attempt: the event that signals success, and an exception slot that
 * a worker fills for the waiting caller.
 */
using System;
using System.Threading;

namespace RallaRia.Core.Network
{
    internal abstract class ConnectionArgs
    {
        protected ConnectionArgs(EventWaitHandle connectionEvent)
        {
            ConnectionEvent = connectionEvent;
        }

        public EventWaitHandle ConnectionEvent { get; private set; }
        public Exception       Exception       { get; set; }
    }
}
