/*
 * BinaryReader that decodes multi-byte numbers in a selectable byte order through ConverterUtil.
 * It keeps a running one-byte checksum of every byte it reads and, when Buffered is set, copies
 * those bytes into a growable internal buffer. Typed reads funnel into ReadBytes. ReadBytes and
 * Read(byte[], …) both pass what they received to RegisterBytesRead before checking for a short
 * read, so the checksum and buffer include partial data even when EndOfStreamException follows.
 * Clear rewinds only the buffer position and leaves the checksum alone.
 */
using System;
using System.IO;
using System.Text;
using RallaRia.Core.Util;

namespace RallaRia.Core.IO
{
    public class JdBinaryReader : BinaryReader
    {

        #region Constructor(s) & Field(s)

        /// <summary>
        /// Replaced by a larger array in Buffer when needed. _writePos counts the stored bytes, so
        /// entries past it are left over from before the last Clear.
        /// </summary>
        private byte[] _buffer;
        private int _writePos;
        /// <summary>
        /// Running sum of every byte read, kept to 0–255. Nothing here resets it; callers do that
        /// through the Checksum setter.
        /// </summary>
        private int _checkSum;


        private Endian _byteOrder;

        private const int DefaultBufferSize = 4096;

        private readonly Encoding _encoding = new UTF8Encoding();

        public JdBinaryReader(Stream stream, int bufferSize) : base(stream)
        {
            // Capture is off by default; a caller or subclass turns it on.
            Buffered = false;
            _buffer = new byte[bufferSize];
        }

        public JdBinaryReader(Stream stream) : this(stream, DefaultBufferSize)
        {
        }

        public JdBinaryReader(Stream stream, Encoding encoding, int bufferSize) : base(stream, encoding)
        {
            Buffered = false;
            _encoding = encoding;
            _buffer = new byte[bufferSize];
        }

        public JdBinaryReader(Stream stream, Encoding encoding) : this(stream, encoding, DefaultBufferSize)
        {
        }

        #endregion

        #region Property(s)

        public int BufferedBytes
        {
            get { return _writePos; }
        }

        public bool Buffered
        {
            get; set;
        }

        public Encoding BaseEncoding
        {
            get { return _encoding; }
        }

        /// <summary>
        /// The byte order that this reader should process the bytes in
        /// </summary>
        public Endian ByteOrder
        {
            get { return _byteOrder; }
            set { _byteOrder = value; }
        }

        public int Checksum
        {
            get { return _checkSum; }
            set { _checkSum = value; }
        }

        #endregion

        public virtual void Clear()
        {
            _writePos = 0;
        }

        /// <summary>
        /// Returns the live array, which may be longer than BufferedBytes; only the first
        /// BufferedBytes entries are current. Growth replaces the array, so a held reference stops
        /// seeing new bytes.
        /// </summary>
        public virtual byte[] GetBuffer()
        {
            return _buffer;
        }

        /// <summary>
        /// No Decimal support in compact framework
        /// </summary>
        public override Decimal ReadDecimal()
        {
            // Reads eight bytes as an Int64 in ByteOrder and converts that whole number, so the
            // result never has a fractional part.
            return Convert.ToDecimal(ReadInt64());
        }

        public override Double ReadDouble()
        {
            return ConverterUtil.ToDouble(ReadBytes(sizeof(Double)), 0, ByteOrder);
        }

        public override Int16 ReadInt16()
        {
            return ConverterUtil.ToInt16(ReadBytes(sizeof(Int16)), 0, ByteOrder);
        }

        public override Int32 ReadInt32()
        {
            return ConverterUtil.ToInt32(ReadBytes(sizeof(Int32)), 0, ByteOrder);
        }

        public override Int64 ReadInt64()
        {
            return ConverterUtil.ToInt64(ReadBytes(sizeof(Int64)), 0, ByteOrder);
        }

        [CLSCompliant(false)]
        public override UInt16 ReadUInt16()
        {
            // The cast keeps the bits, so an Int16 of -1 comes back as 65535.
            return ((UInt16)ReadInt16());
        }

        [CLSCompliant(false)]
        public override UInt32 ReadUInt32()
        {
            return ((UInt32)ReadInt32());
        }

        [CLSCompliant(false)]
        public override UInt64 ReadUInt64()
        {
            return ((UInt64)ReadInt64());
        }

        /// <summary>
        /// No Single support in compact framework
        /// </summary>
        public override Single ReadSingle()
        {
            throw new NotSupportedException();
        }

        public virtual Char ReadAsciiByte()
        {
            byte b = ReadByte();
            // Each byte becomes the char with the same code, 0–255, with no decoding.
            return (Char)b;
        }

        public virtual String ReadAsciiBytes(int count)
        {
            StringBuilder sb = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                sb.Append(ReadAsciiByte());
            }
            return sb.ToString();
        }

        public override Int32 Read()
        {
            throw new NotSupportedException();
        }

        public override Boolean ReadBoolean()
        {
            return ReadByte() == 1;
        }

        public override Char ReadChar()
        {
            // Two bytes in ByteOrder, taken as one UTF-16 code unit.
            return (Char)ReadUInt16();
        }

        [CLSCompliant(false)]
        public override SByte ReadSByte()
        {
            return (SByte)ReadByte();
        }

        public override String ReadString()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// count is a number of two-byte chars, so this consumes 2 * count bytes.
        /// </summary>
        public virtual String ReadString(Int32 count)
        {
            StringBuilder sb = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                sb.Append(ReadChar());
            }
            return sb.ToString();
        }

        public override Int32 Read(Byte[] buffer, Int32 index, Int32 count)
        {
            // Bytes actually received are recorded first. A short read then throws, so callers get
            // either all count bytes or an exception.
            Int32 readCount = base.Read(buffer, index, count);
            RegisterBytesRead(buffer, index, readCount);
            if (readCount < count)
                throw new EndOfStreamException();
            return readCount;
        }

        public override Int32 Read(Char[] buffer, Int32 index, Int32 count)
        {
            throw new NotSupportedException();
        }

        public override Char[] ReadChars(Int32 count)
        {
            Char[] chars = new Char[count];
            for (int i = 0; i < count; i++)
            {
                chars[i] = ReadChar();
            }
            return chars;
        }

        public override Byte ReadByte()
        {
            return ReadBytes(1)[0];
        }

        public override Byte[] ReadBytes(Int32 count)
        {
            Byte[] bytes = base.ReadBytes(count);
            RegisterBytesRead(bytes, 0, bytes.Length);
            if (bytes.Length < count)
                throw new EndOfStreamException();

            return bytes;
        }

        protected void Buffer(byte[] buffer, int index, int count)
        {
            // The new size is twice the old length plus count, so a single step always fits the
            // data. For example, length 4096, _writePos 4000 and count 200 gives 4200 > 4096, so a
            // new 8392-byte array is made and 4000 bytes are copied.
            if (count + _writePos > _buffer.Length)
            {
                byte[] temp = new byte[2 * _buffer.Length + count];
                System.Buffer.BlockCopy(_buffer, 0, temp, 0, _writePos);
                _buffer = temp;
            }
            System.Buffer.BlockCopy(buffer, index, _buffer, _writePos, count);
            _writePos += count;
        }

        protected void RegisterBytesRead(byte[] bytes, int index, int count)
        {
            for (int i = index; i < index + count; i++)
            {
                // The cast wraps the sum: a checksum of 250 plus a byte of 10 is 260, stored as 4.
                _checkSum = (byte)(_checkSum + bytes[i]);
            }

            if (Buffered)
            {
                Buffer(bytes, index, count);
            }
        }

    }
}
