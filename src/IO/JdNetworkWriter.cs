/*
 * Writer for a NetworkStream that buffers by default. It sends the buffered bytes on Flush, after
 * setting the stream's WriteTimeout from the TimeLimit's remaining time. Every typed write is
 * routed to Write(byte[], int, int), which starts the TimeLimit, updates the checksum, buffers the
 * bytes or writes them directly, and throws TimeLimitException once the limit has expired. Dispose
 * flushes before closing the stream, so buffered bytes are sent rather than dropped.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using RallaRia.Core.Util;

namespace RallaRia.Core.IO
{
    /// <summary>
    /// An implementation of BinaryWriter for use on a NetworkStream
    /// </summary>
    public class JdNetworkWriter : JdBinaryWriter
    {

        private bool _disposed;
        private readonly NetworkStream _stream;

        public JdNetworkWriter(NetworkStream stream, TimeLimit timeLimit) : base(stream)
        {
            _stream = stream;
            TimeLimit = timeLimit;
            // Writes stay in InternalBuffer until Flush, FlushAndClear or Dispose.
            Buffered = true;
        }

        public JdNetworkWriter(NetworkStream stream) : this(stream, TimeLimit.Infinite)
        {
        }

        /// <summary>
        /// NetworkStream closes the socket on dispose only when ownsSocket is true.
        /// </summary>
        public JdNetworkWriter(Socket socket, TimeLimit timeLimit, bool ownsSocket, int bufferSize) : this(new NetworkStream(socket, ownsSocket), timeLimit, bufferSize)
        {
        }

        public JdNetworkWriter(Socket socket, TimeLimit timeLimit, bool ownsSocket) : this(socket, timeLimit, ownsSocket, DefaultBufferSize)
        {
        }

        public JdNetworkWriter(Socket socket, bool ownsSocket, int bufferSize) : this(socket, TimeLimit.Infinite, ownsSocket, bufferSize)
        {
        }

        public JdNetworkWriter(Socket socket, bool ownsSocket) : this(socket, ownsSocket, DefaultBufferSize)
        {
        }

        /// <summary>
        /// ownsSocket is false here, so disposing the writer leaves the socket open.
        /// </summary>
        public JdNetworkWriter(Socket socket, TimeLimit timeLimit, int bufferSize) : this(socket, timeLimit, false, bufferSize)
        {
        }

        public JdNetworkWriter(Socket socket, TimeLimit timeLimit) : this(socket, timeLimit, DefaultBufferSize)
        {
        }

        public JdNetworkWriter(Socket socket, int bufferSize) : this(socket, TimeLimit.Infinite, bufferSize)
        {
        }

        public JdNetworkWriter(Socket socket) : this(socket, DefaultBufferSize)
        {
        }

        public JdNetworkWriter(NetworkStream stream, TimeLimit timeLimit, int bufferSize) : base(stream, bufferSize)
        {
            _stream = stream;
            TimeLimit = timeLimit;
            Buffered = true;
        }

        public TimeLimit TimeLimit { get; set; }

        public override void Flush()
        {
            if (WritePos > UnflushedPos)
            {
                // The timeout is taken from the remaining time before each send. Unlike the base
                // Flush, the stream itself is not flushed afterwards.
                _stream.WriteTimeout = TimeLimit.Remaining;
                _stream.Write(InternalBuffer, UnflushedPos, WritePos - UnflushedPos);
                UnflushedPos = WritePos;
            }
        }

        public override long Seek(int offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void Write(bool value)
        {
            Write((byte)(value ? 1 : 0));
        }

        public override void Write(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        public override void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        public override void Write(byte[] buffer, int index, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (buffer.Length - index < count)
                throw new ArgumentException();


            // Starts the TimeLimit before any bytes are counted or sent.
            TimeLimit.Start();
            UpdateChecksum(buffer, index, count);
            if (Buffered)
            {
                Buffer(buffer, index, count);
            }
            else
            {
                try
                {
                    _stream.WriteTimeout = TimeLimit.Remaining;
                    _stream.Write(buffer, index, count);
                }
                catch (IOException ex)
                {
                    var socketException = ex.InnerException as SocketException;
                    // Only socket error code 10060 under an IOException becomes
                    // TimeLimitException; every other failure is rethrown unchanged.
                    if (socketException != null && socketException.ErrorCode == 10060)
                    {
                        throw new TimeLimitException();
                    }
                    throw;
                }
            }
            // This check runs even after a successful buffered append, so a call can throw
            // although its bytes were already accepted and counted.
            if (TimeLimit.IsExpired)
                throw new TimeLimitException();
        }

        public override void Write(Decimal value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Double value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Single value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Int32 value)
        {
            // The explicit count sends exactly sizeof(Int32) bytes of the converted array.
            Write(ConverterUtil.ToBytes(value, ByteOrder), 0, sizeof(Int32));
        }

        public override void Write(Int64 value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder), 0, sizeof(Int64));
        }

        [CLSCompliant(false)]
        public override void Write(SByte value)
        {
            Write(new[] { (byte)value }, 0, 1);
        }

        public override void Write(Int16 value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder), 0, sizeof(Int16));
        }

        public void Write(String value, Encoding encoding)
        {
            throw new NotSupportedException();
        }

        [CLSCompliant(false)]
        public override void Write(UInt32 value)
        {
            // The bit pattern is kept, so uint 4294967295 goes out as the bytes of int -1.
            Write((int)value);
        }

        [CLSCompliant(false)]
        public override void Write(UInt64 value)
        {
            Write((Int64)value);
        }

        [CLSCompliant(false)]
        public override void Write(UInt16 value)
        {
            Write((Int16)value);
        }

        public override void WriteAsciiByte(char value)
        {
            WriteAsciiBytes(new char[] { value });
        }

        public override void WriteAsciiBytes(string value)
        {
            WriteAsciiBytes(value.ToCharArray());
        }

        public override void WriteAsciiBytes(char[] value)
        {
            Write(Encoding.ASCII.GetBytes(value));
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    // Flushes before the stream is disposed. If sending throws, the stream is not
                    // disposed here, and base.Dispose still runs.
                    FlushAndClear();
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

    }
}
