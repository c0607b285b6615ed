/*
 * Exception with three constructors: no arguments, a message, and a message with an inner
 * exception.
 */
using System;

namespace RallaRia.Core.Network
{
    public class TcpServerException : Exception
    {
        public TcpServerException()
        {
        }

        public TcpServerException(string message) : base(message)
        {
        }

        public TcpServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
