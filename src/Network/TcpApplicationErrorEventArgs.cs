/*
 * Wraps one exception as event data.
 */
using System;

namespace RallaRia.Core.Network
{
    public class TcpApplicationErrorEventArgs
    {
        public TcpApplicationErrorEventArgs(Exception x)
        {
            Exception = x;
        }

        public Exception Exception { get; private set; }
    }
}
