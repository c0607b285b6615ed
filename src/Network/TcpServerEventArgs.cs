/*
 * Event data that hands a TCP connection to a handler together with a stop event.
 */
using System.Threading;

namespace RallaRia.Core.Network
{
    public class TcpServerEventArgs
    {
        public TcpServerEventArgs(TcpConnection connection, EventWaitHandle stopEvent)
        {
            Connection = connection;
            StopEvent  = stopEvent;
        }

        public TcpConnection Connection { get; private set; }
        public EventWaitHandle StopEvent { get; private set; }
    }
}
