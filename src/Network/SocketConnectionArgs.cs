/*
 * Pairs a socket that is being connected with the event its BeginConnect callback sets; it is
 * passed as the async state.
 */
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.Network
{
    internal class SocketConnectionArgs : ConnectionArgs
    {
        public SocketConnectionArgs(Socket socket, EventWaitHandle connectionEvent)
            : base(connectionEvent)
        {
            Socket = socket;
        }

        public Socket Socket { get; private set; }
    }
}
