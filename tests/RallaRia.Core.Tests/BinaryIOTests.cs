/*
 * Checks the library's binary writer and reader over a memory stream. The theory writes one value
 * of each numeric width in the chosen byte order, compares the bytes with BitConverter's output,
 * reads the values back in the same order and compares the checksums of both sides. The fact
 * checks that buffered writes wait for Flush.
 */
using System;
using System.IO;
using System.Linq;
using RallaRia.Core.IO;
using RallaRia.Core.Util;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class BinaryIOTests
    {
        [Theory]
        [InlineData(Endian.Big)]
        [InlineData(Endian.Little)]
        public void NumbersRoundTripInTheByteOrderWithMatchingChecksums(Endian endian)
        {
            var stream = new MemoryStream();
            var writer = new JdBinaryWriter(stream) { ByteOrder = endian };
            writer.Write((short)0x0102);
            writer.Write(0x01020304);
            writer.Write(0x0102030405060708L);
            writer.Write((ushort)0xFEDC);
            writer.Write(0xFEDCBA98u);
            writer.Write(0xFEDCBA9876543210UL);
            writer.Write(-2.5);

            // The comparison takes BitConverter's bytes as little-endian. For Big, each value's
            // bytes are reversed on their own, so 0x0102 gives 01 02 and the stream as a whole is
            // not reversed.
            byte[][] littleEndian =
            {
                BitConverter.GetBytes((short)0x0102), BitConverter.GetBytes(0x01020304), BitConverter.GetBytes(0x0102030405060708L),
                BitConverter.GetBytes((ushort)0xFEDC), BitConverter.GetBytes(0xFEDCBA98u), BitConverter.GetBytes(0xFEDCBA9876543210UL),
                BitConverter.GetBytes(-2.5),
            };
            Assert.Equal(littleEndian.SelectMany(b => endian == Endian.Big ? b.Reverse() : b), stream.ToArray());

            stream.Position = 0;
            var reader = new JdBinaryReader(stream) { ByteOrder = endian };
            Assert.Equal((short)0x0102, reader.ReadInt16());
            Assert.Equal(0x01020304, reader.ReadInt32());
            Assert.Equal(0x0102030405060708L, reader.ReadInt64());
            Assert.Equal((ushort)0xFEDC, reader.ReadUInt16());
            Assert.Equal(0xFEDCBA98u, reader.ReadUInt32());
            Assert.Equal(0xFEDCBA9876543210UL, reader.ReadUInt64());
            Assert.Equal(-2.5, reader.ReadDouble());
            // Reading every written byte must leave the reader's checksum equal to the writer's.
            Assert.Equal(writer.Checksum, reader.Checksum);

            // The 2+4+8+2+4+8+8 = 36 written bytes are all consumed, so one more read runs off the
            // end.
            Assert.Throws<EndOfStreamException>(() => reader.ReadInt32());
        }

        [Fact]
        public void BufferedWritesReachTheStreamOnlyOnFlush()
        {
            var stream = new MemoryStream();
            var writer = new JdBinaryWriter(stream) { Buffered = true };
            writer.Write(new byte[] { 1, 2, 3 });
            Assert.Equal(0, stream.Length);
            writer.Flush();
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.ToArray());
        }
    }
}
