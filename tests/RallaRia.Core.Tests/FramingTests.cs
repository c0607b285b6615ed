/*
 * Drives a MessageFramer over the MFM sync protocol. Bytes fed in chunks of any size must come out
 * as whole messages through MessageFramed, which each test collects into _framed. The tests cover
 * several messages in one chunk, one message fed byte by byte, and a message larger than a first
 * buffer. They also round-trip each message kind through the protocol's Serialize and Deserialize
 * and check the wire layout of a plain message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRia.Core.Messaging;
using RallaRia.Core.Messaging.Mfm;
using RallaRia.Core.Messaging.Mfm.Messages;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class FramingTests
    {
        private readonly MfmSyncProtocol _protocol = new MfmSyncProtocol();
        private readonly List<Message> _framed = new List<Message>();
        /// <summary>
        /// xUnit makes a new instance for each test, so _framed starts empty in each.
        /// </summary>
        private readonly MessageFramer _framer;

        public FramingTests()
        {
            _framer = new MessageFramer(_protocol);
            _framer.MessageFramed += (s, m) => _framed.Add(m);
        }

        [Fact]
        public void SeveralMessagesInOneChunkFrameSeparately()
        {
            byte[] chunk = _protocol.Serialize(new MfmSyncMessage(MfmSyncCommandType.Ok))
                .Concat(_protocol.Serialize(new MfmSyncFileNameMessage("a.txt")))
                .Concat(_protocol.Serialize(new MfmSyncMessage(MfmSyncCommandType.Bye))).ToArray();
            // The second argument is the number of bytes of the chunk to take.
            _framer.BufferAndFrameBytes(chunk, chunk.Length);

            Assert.Equal(new[] { MfmSyncCommandType.Ok, MfmSyncCommandType.UploadFileName, MfmSyncCommandType.Bye },
                _framed.Select(m => ((MfmSyncMessage)m).CommandType).ToArray());
            Assert.Equal("a.txt", ((MfmSyncFileNameMessage)_framed[1]).FileName);
        }

        [Fact]
        public void MessageSplitIntoOneByteChunksFramesOnce()
        {
            int started = 0;
            // started counts MessageStarted, which fires once for a message fed byte by byte and
            // not once per chunk.
            _framer.MessageStarted += (s, b) => started++;
            foreach (byte b in _protocol.Serialize(new MfmSyncVersionMessage(1, 2, 3)))
            {
                _framer.BufferAndFrameBytes(new[] { b }, 1);
            }
            Assert.Equal("1.2.3", ((MfmSyncVersionMessage)Assert.Single(_framed)).Version);
            Assert.Equal(1, started);
        }

        [Fact]
        public void MessageLargerThanTheFirstBufferFramesWhole()
        {
            // (byte)i wraps past 255, so the 3000 data bytes repeat 0 to 255.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            byte[] bytes = _protocol.Serialize(new MfmSyncFileDataMessage(data));
            for (int index = 0; index < bytes.Length; index += 1024)
            {
                // Each chunk has 1024 bytes except the last, which takes only what remains.
                int count = System.Math.Min(1024, bytes.Length - index);
                _framer.BufferAndFrameBytes(bytes.Skip(index).Take(count).ToArray(), count);
            }
            Assert.Equal(data, ((MfmSyncFileDataMessage)Assert.Single(_framed)).Data);

            // A length close to the largest integer is not yet a whole message.
            int end = 0;
            Assert.False(PrependedLengthMessageByteChecker.CreateFourByteLengthChecker().IsCompleteMessage(new byte[] { 0x7F, 0xFF, 0xFF, 0xFF, 1, 2 }, 0, 6, ref end));
        }

        [Fact]
        public void MfmMessagesRoundTripThroughTheProtocol()
        {
            byte[] bytes = _protocol.Serialize(new MfmSyncMessage(MfmSyncCommandType.Ok));
            // An Ok message reads as a two-byte big-endian length of 5, the version byte, the
            // command byte and two zero bytes, and a checksum byte ends it.
            Assert.Equal(new byte[] { 0, 5, MfmSyncMessage.MessageVersion, (byte)MfmSyncCommandType.Ok, 0, 0 }, bytes.Take(6));
            // The length counts every byte after the two length bytes, so Ok is 2 + 5 = 7 bytes
            // long.
            Assert.Equal(bytes.Length, 2 + (bytes[0] << 8 | bytes[1]));
            // The last byte sums every byte between the length and itself, also past 255 bytes.
            byte[] longName = _protocol.Serialize(new MfmSyncFileNameMessage(new string('n', 300)));
            // The byte cast keeps only the low 8 bits of the sum, which for 300 name bytes is far
            // past 255.
            Assert.Equal((byte)longName.Skip(2).Take(longName.Length - 3).Sum(b => b), longName.Last());

            var version = (MfmSyncVersionMessage)RoundTrip(new MfmSyncVersionMessage(1, 1, 0));
            Assert.Equal(new short[] { 1, 1, 0 }, new[] { version.Major, version.Minor, version.Build });

            var ascii = (MfmSyncFileNameMessage)RoundTrip(new MfmSyncFileNameMessage("plain.txt", Encoding.ASCII));
            Assert.Equal("plain.txt", ascii.FileName);
            Assert.Equal(Encoding.ASCII, ascii.FileNameEncoding);
            // A name given without an encoding is expected to come back as UTF-8.
            var utf8 = (MfmSyncFileNameMessage)RoundTrip(new MfmSyncFileNameMessage("grüße.txt"));
            Assert.Equal("grüße.txt", utf8.FileName);
            Assert.Equal(Encoding.UTF8, utf8.FileNameEncoding);

            // The count of 3 takes only the first three bytes of the array.
            Assert.Equal(new byte[] { 9, 8, 7 }, ((MfmSyncFileDataMessage)RoundTrip(new MfmSyncFileDataMessage(new byte[] { 9, 8, 7, 6 }, 3))).Data);
            Assert.Equal("Android:ÄÖ", ((MfmSyncDeviceIdentityMessage)RoundTrip(new MfmSyncDeviceIdentityMessage("Android:ÄÖ"))).Identity);
        }

        private Message RoundTrip(MfmSyncMessage message)
        {
            byte[] bytes = _protocol.Serialize(message);
            int length;
            // Deserialize reports through length how many bytes it used, and that must be the
            // whole buffer.
            var result = (MfmSyncMessage)_protocol.Deserialize(bytes, bytes.Length, out length);
            Assert.Equal(bytes.Length, length);
            Assert.Equal(message.CommandType, result.CommandType);
            return result;
        }
    }
}
