/*
 * Reader for a socket that fills each request through asynchronous receives. It blocks the caller
 * until the bytes arrive, the reader's TimeLimit runs out, or a stop event is signalled. Read
 * starts BeginReceive with an AsyncReaderState. AsyncReceive keeps re-issuing receives until the
 * requested count is filled or a receive returns nothing, passing each chunk to RegisterBytesRead
 * so the checksum and buffer grow as data lands. The typed reads inherited from JdBinaryReader
 * reach the socket through the ReadBytes override here, which calls Read. Buffering is on from
 * construction.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace RallaRia.Core.IO
{
    public class JdNetworkReader : JdBinaryReader
    {

        private readonly Socket _socket;
        /// <summary>
        /// Replaced by the constructor's argument. Whoever holds the handle can Set it to abort a
        /// blocked Read.
        /// </summary>
        private readonly EventWaitHandle _stopEvent = new ManualResetEvent(false);

        private bool _disposed;
        private readonly Stream _stream;
        private readonly TimeLimit _timeLimit;

        public JdNetworkReader(NetworkStream stream) : this(stream, TimeLimit.Infinite)
        {
        }

        public JdNetworkReader(NetworkStream stream, TimeLimit timeLimit) : this(stream, timeLimit, new ManualResetEvent(false))
        {
        }

        public JdNetworkReader(NetworkStream stream, EventWaitHandle stopEvent) : this(stream, TimeLimit.Infinite, stopEvent)
        {
        }

        public JdNetworkReader(NetworkStream stream, TimeLimit timeLimit, EventWaitHandle stopEvent) : base(stream)
        {
            if (timeLimit == null)
                throw new ArgumentNullException("timeLimit");
            if (stopEvent == null)
                throw new ArgumentNullException("stopEvent");
            // Kept so Dispose can close the stream; NetworkStream also closes the socket when it
            // owns it.
            _stream = stream;
            // Read needs the raw socket, so it is taken from the stream, which keeps it protected.
            _socket = (Socket)typeof(NetworkStream).GetProperty("Socket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stream, null);
            _timeLimit = timeLimit;
            _stopEvent = stopEvent;
            // Every received byte is copied into the inherited buffer until Clear is called.
            Buffered = true;
        }

        public JdNetworkReader(Socket socket) : this(socket, TimeLimit.Infinite)
        {
        }

        public JdNetworkReader(Socket socket, TimeLimit timeLimit) : this(socket, timeLimit, false)
        {
        }

        public JdNetworkReader(Socket socket, EventWaitHandle stopEvent) : this(socket, TimeLimit.Infinite, stopEvent)
        {
        }

        public JdNetworkReader(Socket socket, bool ownsSocket) : this(socket, TimeLimit.Infinite, ownsSocket)
        {
        }

        public JdNetworkReader(Socket socket, bool ownsSocket, EventWaitHandle stopEvent) : this(socket, TimeLimit.Infinite, ownsSocket, stopEvent)
        {
        }

        /// <summary>
        /// Chains with ownsSocket false, so disposing the reader leaves the socket open.
        /// </summary>
        public JdNetworkReader(Socket socket, TimeLimit timeLimit, EventWaitHandle stopEvent) : this(socket, timeLimit)
        {
            if (stopEvent == null)
                throw new ArgumentNullException("stopEvent");
            _stopEvent = stopEvent;
        }

        public JdNetworkReader(Socket socket, TimeLimit timeLimit, bool ownsSocket) : this(socket, timeLimit, ownsSocket, new ManualResetEvent(false))
        {
        }

        /// <summary>
        /// The stream constructor runs first and sets a fresh stop event. This body then replaces
        /// it with the given one and stores the socket.
        /// </summary>
        public JdNetworkReader(Socket socket, TimeLimit timeLimit, bool ownsSocket, EventWaitHandle stopEvent) : this(new NetworkStream(socket, ownsSocket), timeLimit)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");
            if (stopEvent == null)
                throw new ArgumentNullException("stopEvent");
            _socket = socket;

            _stopEvent = stopEvent;
        }


        public TimeLimit TimeLimit
        {
            get { return _timeLimit; }
        }


        public EventWaitHandle StopEvent
        {
            get { return _stopEvent; }
        }

        public override Int32 PeekChar()
        {
            throw new NotSupportedException();
        }

        public override Int32 Read()
        {
            throw new NotSupportedException();
        }

        public override Int32 Read(Byte[] buffer, Int32 index, Int32 count)
        {
            // A zero count returns before any argument check, so a null buffer with count 0 still
            // returns 0.
            if (count == 0)
                return 0;
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (count < 0 || count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");

            // RegisterBytesRead is passed as the callback, so the receive callback checksums and
            // buffers bytes as they arrive, not this method.
            var state = new AsyncReaderState(_socket, buffer, index, count, RegisterBytesRead);

            _socket.BeginReceive(state.Buffer, state.Index, state.Count, SocketFlags.None, AsyncReceive, state);
            // The wait is bounded by the time the TimeLimit reports as remaining. If both handles
            // are signalled, the finished receive wins over the stop event because its index is
            // lower.
            switch (WaitHandle.WaitAny(new WaitHandle[] { state.EndEvent, _stopEvent }, _timeLimit.Remaining, false))
            {
                case WaitHandle.WaitTimeout:
                    // Set before cancelling, so a receive that still completes adds no bytes to
                    // the checksum or buffer.
                    state.TimeoutOccurred = true;
                    Win32APIs.CancelIo(_socket.Handle);
                    throw new TimeLimitException();
                case 0:
                    // A socket error caught in the callback is rethrown here on the calling
                    // thread.
                    if (state.Exception != null)
                        throw state.Exception;
                    break;
                case 1:
                    // As on a timeout, a receive that finishes late adds nothing to the checksum.
                    state.TimeoutOccurred = true;
                    Win32APIs.CancelIo(_socket.Handle);
                    throw new ThreadStoppedException();
            }

            // Index moves by each received chunk, so this is the number of bytes stored. For
            // example, a request for 8 filled by chunks of 5 and 3 returns 8. It is less than
            // count only when a receive returned zero bytes.
            return state.Index - index;
        }

        public override Int32 Read(Char[] buffer, Int32 index, Int32 count)
        {
            throw new NotSupportedException();
        }

        public byte[] ReadAvailableBytes()
        {
            if (_socket == null)
                throw new NotSupportedException("must use socket during reader construction");
            // Requests as many bytes as the socket reports available. With none, ReadBytes(0)
            // returns an empty array without waiting.
            return ReadBytes(_socket.Available);
        }

        public override char ReadAsciiByte()
        {
            var b = ReadByte();
            return (char)b;
        }

        public override string ReadAsciiBytes(int count)
        {
            return System.Text.Encoding.ASCII.GetString(ReadBytes(count));
        }

        public override Boolean ReadBoolean()
        {
            Byte value = ReadByte();
            // Any non-zero byte is true, where the base reader accepts only 1.
            return value != 0;
        }

        public override Byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        public override Byte[] ReadBytes(Int32 count)
        {
            var buffer = new byte[count];
            // As in the base reader, a peer that closes before count bytes ends the read.
            if (Read(buffer, 0, buffer.Length) < count)
                throw new EndOfStreamException();
            return buffer;
        }

        [CLSCompliant(false)]
        public override SByte ReadSByte()
        {
            return (sbyte)ReadByte();
        }

        public override String ReadString()
        {
            throw new NotSupportedException();
        }

        [CLSCompliant(false)]
        public override UInt16 ReadUInt16()
        {
            return (ushort)ReadInt16();
        }

        [CLSCompliant(false)]
        public override UInt32 ReadUInt32()
        {
            return (uint)ReadInt32();
        }

        [CLSCompliant(false)]
        public override UInt64 ReadUInt64()
        {
            return (ulong)ReadInt64();
        }

        protected override void FillBuffer(Int32 numBytes)
        {
            // BinaryReader's own fill path is closed off, so every read has to go through Read.
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    // The stream is disposed once, guarded by _disposed, and base.Dispose runs in
                    // finally even if that throws.
                    if (disposing)
                        _stream.Dispose();
                    _disposed = true;
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        private static void AsyncReceive(IAsyncResult ar)
        {
            var state = (AsyncReaderState)ar.AsyncState;
            try
            {
                // A result of zero means the peer closed the connection; the event is then set
                // with Count still positive.
                int n = state.Socket.EndReceive(ar);
                if (n > 0 && !state.TimeoutOccurred)
                {
                    state.Bufferer(state.Buffer, state.Index, n);
                    state.Index += n;
                    state.Count -= n;
                    // A partial chunk re-arms the receive for the rest. For example, with count 8
                    // and 5 bytes received, it asks for 3 more at Index + 5.
                    if (state.Count > 0)
                        state.Socket.BeginReceive(state.Buffer, state.Index, state.Count, SocketFlags.None, AsyncReceive, state);
                    else
                        state.EndEvent.Set();
                }
                else
                {
                    state.EndEvent.Set();
                }
            }
            catch (Exception e)
            {
                // Stored for Read to rethrow. The event must still be set, or Read would wait
                // until the time limit ran out.
                state.Exception = e;
                state.EndEvent.Set();
            }
        }

    }
}
