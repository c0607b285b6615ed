/*
 * Abstract contract that sizes a message buffer for incoming bytes and decides whether buffered
 * bytes hold a complete message, reporting its end through endPosition.
 */
using System;

namespace RallaRia.Core.Messaging
{

    public abstract class MessageByteChecker
    {

        public abstract int GetAppropriateBufferSize(byte[] currentMessageBuffer, byte[] incomingByteBuffer, int incomingByteCount);

        public abstract Boolean IsCompleteMessage(byte[] buffer, int startPosition, int writePosition, ref int endPosition);

        /// <summary>
        /// Checks the buffer from position zero.
        /// </summary>
        public Boolean IsCompleteMessage(byte[] buffer, int writePosition, ref int endPosition)
        {
            return IsCompleteMessage(buffer, 0, writePosition, ref endPosition);
        }

        protected static Boolean ContainsData(Byte[] buffer)
        {
            return buffer != null && buffer.Length > 0;
        }

    }

}
