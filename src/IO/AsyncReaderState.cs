/*
 * Bundles a socket, a target buffer and range, a byte bufferer and a completion event into one
 * state object, with slots for a timeout flag and an exception.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace RallaRia.Core.IO
{
    internal class AsyncReaderState
    {
        public AsyncReaderState(Socket socket, byte[] buffer, int index, int count, ByteBufferer bufferer)
        {
            // Starts unsignaled, so a wait on it blocks until something sets it.
            EndEvent = new ManualResetEvent(false);
            Socket = socket;
            Buffer = buffer;
            Index = index;
            Count = count;
            // TotLen keeps the requested count fixed, while Index and Count have public setters.
            TotLen = count;
            Bufferer = bufferer;
        }

        public Socket Socket { get; private set; }
        public byte[] Buffer { get; private set; }
        public int Index { get; set; }
        public int Count { get; set; }
        public int TotLen { get; private set; }
        public bool TimeoutOccurred { get; set; }
        public Exception Exception { get; set; }
        public EventWaitHandle EndEvent { get; private set; }
        public ByteBufferer Bufferer { get; private set; }

    }
}
