/*
 * Holds a port scan's inputs and result: the port, the per-address connect timeout, the event set
 * on a connection, the event set when every worker has ended, and the socket found.
 */
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.Network
{
    internal class PortScanArgs : ConnectionArgs
    {
        public PortScanArgs(int port, int timeoutInMilliseconds, EventWaitHandle connectionEvent, EventWaitHandle finishedEvent)
            : base(connectionEvent)
        {
            Port = port;
            Timeout = timeoutInMilliseconds;
            FinishedEvent = finishedEvent;
        }

        public int Port            { get; private set; }
        public int Timeout         { get; private set; }
        public EventWaitHandle FinishedEvent  { get; private set; }
        public Socket FoundSocket  { get; set; }
    }
}
