/*
 * Two exceptions without arguments: one for a port search that runs out of ports, one for when no
 * matching address or listener is found.
 */
using System;

namespace RallaRia.Core.Network
{
    internal class NoAvailablePortsInRangeException : Exception
    {
        public NoAvailablePortsInRangeException()
        {
        }
    }

    public class NoAddressFoundException : Exception
    {
        public NoAddressFoundException()
        {
        }
    }
}
