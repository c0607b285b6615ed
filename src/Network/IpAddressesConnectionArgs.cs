/*
 * Gives one scanning worker its own list of addresses. The port, timeout, finished event and found
 * socket are read from and written to the shared PortScanArgs. Every worker therefore reports its
 * socket into the same object, while any exception it records stays on its own instance.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.Network
{
    internal class IpAddressesConnectionArgs : ConnectionArgs
    {
        /// <summary>
        /// This one instance is shared by every worker, so setting FoundSocket stores the socket
        /// where the caller of TcpUtil.Connect(port) reads it.
        /// </summary>
        private readonly PortScanArgs _portScanArgs;

        public IpAddressesConnectionArgs(ICollection<IPAddress> addresses, PortScanArgs args)
            : base(args.ConnectionEvent)
        {
            Addresses = addresses;
            _portScanArgs = args;
        }

        public ICollection<IPAddress> Addresses { get; private set; }
        public int       Port                   { get { return _portScanArgs.Port; }    }
        public int       Timeout                { get { return _portScanArgs.Timeout; } }
        public EventWaitHandle FinishedEvent    { get { return _portScanArgs.FinishedEvent; } }
        public Socket    FoundSocket
        {
            get { return _portScanArgs.FoundSocket; }
            
            set { _portScanArgs.FoundSocket = value; }
        }
    }
}
