/*
 * BinaryWriter that encodes numbers in a selectable byte order through ConverterUtil and funnels
 * every supported write into Write(byte[], int, int). That method validates the range and adds
 * each byte to an 8-bit running Checksum. It then either sends the bytes to the base stream and
 * flushes at once, or, when Buffered is set, appends them to InternalBuffer. Buffered bytes stay
 * unsent until Flush, which sends only the part between UnflushedPos and WritePos; Clear rewinds
 * both positions so the array can be reused. Strings and chars are written as two-byte code units
 * with no length prefix.
 */
using System;
using System.IO;
using System.Text;
using RallaRia.Core.Util;

namespace RallaRia.Core.IO
{
    /// <summary>
    /// The implementation on this should be in BinaryWriter,
    /// but this class may get expanded to add flushing functionality
    /// </summary>
    public class JdBinaryWriter : BinaryWriter
    {

        #region Constructor(s) & Field(s)

        private Endian _byteOrder;

        /// <summary>
        /// WritePos marks the end of the buffered data and UnflushedPos the start of the part not
        /// yet sent, so 0 &lt;= UnflushedPos &lt;= WritePos.
        /// </summary>
        protected byte[] InternalBuffer;
        protected int WritePos;
        protected int UnflushedPos;

        public const int DefaultBufferSize = 4096;

        private readonly Encoding _encoding = new UTF8Encoding();

        public JdBinaryWriter(Stream stream, int bufferSize) : base(stream)
        {
            Buffered = false;
            InternalBuffer = new byte[bufferSize];
        }

        public JdBinaryWriter(Stream stream) : this(stream, DefaultBufferSize)
        {
        }

        public JdBinaryWriter(Stream stream, Encoding encoding, int bufferSize) : base(stream, encoding)
        {
            Buffered = false;
            _encoding = encoding;
            InternalBuffer = new byte[bufferSize];
        }

        public JdBinaryWriter(Stream stream, Encoding encoding) : this(stream, encoding, DefaultBufferSize)
        {
        }

        #endregion

        #region Property(s)

        public int BufferedBytes
        {
            get { return WritePos; }
        }

        public bool Buffered
        {
            get; set;
        }

        /// <summary>
        /// The encoding that this writer was created with
        /// </summary>
        public Encoding BaseEncoding
        {
            get { return _encoding; }
        }

        /// <summary>
        /// The byte order that this writer should process the bytes in
        /// </summary>
        public Endian ByteOrder
        {
            get { return _byteOrder; }
            set { _byteOrder = value; }
        }

        /// <summary>
        /// Sum of every byte passed to Write, kept to 0–255. Callers reset it by setting it.
        /// </summary>
        public int Checksum { get; set; }

        #endregion

        #region Method(s)

        public virtual void Clear()
        {
            WritePos = 0;
            UnflushedPos = 0;
        }

        public virtual void FlushAndClear()
        {
            // Flush must come first; clearing first would drop the unsent bytes.
            Flush();
            Clear();
        }

        public override void Flush()
        {
            if (WritePos > UnflushedPos)
            {
                // Sends only the new part. For example, UnflushedPos 10 and WritePos 25 sends 15
                // bytes from offset 10. Because UnflushedPos then moves up, a repeated Flush sends
                // nothing twice.
                base.Write(InternalBuffer, UnflushedPos, WritePos - UnflushedPos);
                base.Flush();
                UnflushedPos = WritePos;
            }
        }

        /// <summary>
        /// Live array; only the first BufferedBytes entries are current, and growth replaces it.
        /// </summary>
        public virtual byte[] GetBuffer()
        {
            return InternalBuffer;
        }

        /// <summary>
        /// Seek not supported by this class
        /// </summary>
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
            Write(new byte[] { value });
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

            // Validation runs first, so rejected arguments leave the checksum unchanged. Accepted
            // bytes are counted whether they go out now or sit in the buffer.
            UpdateChecksum(buffer, index, count);
            if (Buffered)
            {
                Buffer(buffer, index, count);
                return;
            }
            // Unbuffered writes go straight through the base stream and are flushed at once.
            base.Write(buffer, index, count);
            base.Flush();
        }

        public override void Write(char ch)
        {
            // Routed through the UInt16 overload, so a char becomes two bytes in ByteOrder.
            Write(Convert.ToUInt16(ch));
        }

        public override void Write(char[] chars)
        {
            Write(chars, 0, chars.Length);
        }

        public override void Write(Char[] chars, Int32 index, Int32 count)
        {
            for (int i = index; i < index + count; i++)
            {
                Write(Convert.ToUInt16(chars[i]));
            }
        }

        public override void Write(Decimal value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Double value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder));
        }

        public override void Write(Int32 value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder));
        }

        public override void Write(Single value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Int64 value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder));
        }

        [CLSCompliant(false)]
        public override void Write(SByte value)
        {
            Write((byte)value);
        }

        public override void Write(Int16 value)
        {
            Write(ConverterUtil.ToBytes(value, ByteOrder));
        }

        public override void Write(String value)
        {
            // No length prefix is written, so the reader must know the char count, as
            // JdBinaryReader.ReadString(count) expects. A null value throws NullReferenceException
            // from the foreach.
            foreach (char c in value)
            {
                Write(c);
            }
        }

        [CLSCompliant(false)]
        public override void Write(UInt32 value)
        {
            // The cast keeps the bit pattern, so 4294967295 is written as the bytes of Int32 -1.
            Write(ConverterUtil.ToBytes((Int32)value, ByteOrder));
        }

        [CLSCompliant(false)]
        public override void Write(UInt64 value)
        {
            Write(ConverterUtil.ToBytes((Int64)value, ByteOrder));
        }

        [CLSCompliant(false)]
        public override void Write(UInt16 value)
        {
            Write(ConverterUtil.ToBytes((Int16)value, ByteOrder));
        }

        public virtual void WriteAsciiByte(char value)
        {
            WriteAsciiBytes(new char[] { value });
        }

        public virtual void WriteAsciiBytes(string value)
        {
            WriteAsciiBytes(value.ToCharArray());
        }

        public virtual void WriteAsciiBytes(char[] value)
        {
            // Encoding.ASCII gives one byte per char and replaces any char above 127 with '?'.
            Write(Encoding.ASCII.GetBytes(value));
        }

        protected void Buffer(byte[] buffer, int index, int count)
        {
            if (count + WritePos > InternalBuffer.Length)
            {
                // For example, length 16, WritePos 10 and count 10 gives a 42-byte array, with the
                // first 10 bytes copied across.
                byte[] temp = new byte[2 * InternalBuffer.Length + count];
                System.Buffer.BlockCopy(InternalBuffer, 0, temp, 0, WritePos);
                InternalBuffer = temp;
            }
            System.Buffer.BlockCopy(buffer, index, InternalBuffer, WritePos, count);
            WritePos += count;
        }

        protected void UpdateChecksum(byte[] buffer, int index, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");
            if (index + count > buffer.Length)
                throw new ArgumentOutOfRangeException("buffer");
            for (int i = index; i < index + count; i++)
            {
                // Same 8-bit wrap as the reader: 200 + 100 is stored as 44.
                Checksum = (byte)(Checksum + buffer[i]);
            }
        }

        #endregion

    }
}
