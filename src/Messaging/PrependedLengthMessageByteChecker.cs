/*
 * Frames messages that start with a two- or four-byte length prefix, which counts only the bytes
 * after it. GetAppropriateBufferSize says how large the buffer for the message being assembled
 * must grow as bytes arrive. IsCompleteMessage reports where a whole message ends in a filled
 * buffer. Both decode the prefix with ConverterUtil.ToInt32.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RallaRia.Core.Util;

namespace RallaRia.Core.Messaging
{
    public sealed class PrependedLengthMessageByteChecker : MessageByteChecker
    {
        private PrependedLengthMessageByteChecker(int lengthByteCount)
        {
            this.LengthByteCount = lengthByteCount;
        }

        public int LengthByteCount { get; private set; }

        public static PrependedLengthMessageByteChecker CreateTwoByteLengthChecker()
        {
            return new PrependedLengthMessageByteChecker(2);
        }

        public static PrependedLengthMessageByteChecker CreateFourByteLengthChecker()
        {
            return new PrependedLengthMessageByteChecker(4);
        }

        public override int GetAppropriateBufferSize(byte[] currentMessageBuffer, byte[] incomingByteBuffer, int incomingByteCount)
        {
            int currentBufferLength = GetBufferLength(currentMessageBuffer);

            if (incomingByteCount < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (incomingByteBuffer == null || incomingByteCount == 0)
            {
                return currentBufferLength;
            }

            // The prefix is not complete yet, so the size is just what has arrived, e.g. a
            // four-byte checker holding 1 byte and receiving 2 returns 3.
            if (currentBufferLength + incomingByteCount < this.LengthByteCount)
            {
                return currentBufferLength + incomingByteCount;
            }

            return GetRequiredBufferSize(currentMessageBuffer, incomingByteBuffer, incomingByteCount);
        }

        private static int GetBufferLength(ICollection<byte> buffer)
        {
            if (buffer == null)
            {
                return 0;
            }
            return buffer.Count;
        }

        public override bool IsCompleteMessage(byte[] buffer, int startPosition, int writePosition, ref int endPosition)
        {
            return ContainsData(buffer) && this.IsCompleteSetOfMessageBytes(buffer, startPosition, writePosition, ref endPosition);
        }

        private bool IsCompleteSetOfMessageBytes(byte[] buffer, int startPosition, int writePosition, ref int endPosition)
        {
            // Example with a two-byte prefix, start 0, write 7, prefix decoding to 5: 5 bytes
            // follow the prefix, so the message ends at 7. A prefix of 6 returns false until more
            // bytes arrive, and a negative prefix never completes.
            int validBufferLength = (writePosition - startPosition);
            if (validBufferLength >= this.LengthByteCount)
            {
                Int32 messageLength = ConverterUtil.ToInt32(buffer, startPosition, this.LengthByteCount);
                if (messageLength >= 0 && validBufferLength - this.LengthByteCount >= messageLength)
                {
                    endPosition = startPosition + this.LengthByteCount + messageLength;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the prefix, splicing it from the current buffer and the incoming bytes when the
        /// current buffer is shorter than the prefix. It returns the larger of the whole message
        /// size and the number of bytes in hand.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Array.Copy(System.Array,System.Array,System.Int32)")]
        private int GetRequiredBufferSize(byte[] currentBuffer, byte[] incomingBuffer, int incomingByteCount)
        {
            var bufferToUse = currentBuffer;
            var currentBufferLength = GetBufferLength(currentBuffer);

            if (GetBufferLength(bufferToUse) < this.LengthByteCount)
            {
                // The temporary array holds exactly the prefix, e.g. a four-byte checker with 1
                // byte held takes the other 3 from the start of the incoming buffer.
                bufferToUse = new byte[this.LengthByteCount];
                if (currentBuffer != null)
                {
                    Array.Copy(currentBuffer, 0, bufferToUse, 0, currentBufferLength);
                }
                Array.Copy(incomingBuffer, 0, bufferToUse, currentBufferLength, this.LengthByteCount - currentBufferLength);
            }

            // The prefix length is added back because the decoded length excludes it: a two-byte
            // prefix of 10 means 12 bytes in all.
            Int32 messageBytesLength = ConverterUtil.ToInt32(bufferToUse, 0, this.LengthByteCount) + this.LengthByteCount;
            int currentPosition = currentBufferLength + incomingByteCount;

            // Taking the larger value keeps every received byte when the chunk runs past the
            // message end, e.g. 12 needed but 20 held returns 20.
            return (messageBytesLength > currentPosition) ? messageBytesLength : currentPosition;
        }
    }
}
