using System.IO;
using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging
{
	/// <summary>
	/// Base for a wire protocol: framing decisions are delegated to a MessageByteChecker, and
	/// subclasses only parse a message from a positioned reader.
	/// </summary>
	public abstract class MessageProtocol
	{
		protected MessageProtocol(MessageByteChecker messageByteChecker)
		{
			MessageByteChecker = messageByteChecker;
		}
		
		public abstract string Name { get; }
		
		public MessageByteChecker MessageByteChecker { get; private set; }

		/// <summary>
		/// Determines whether the buffer has a complete message in it, given the passed write position.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="writePosition">The number of valid bytes in the buffer.</param>
		/// <param name="endPosition">The endPosition.</param>
		/// <returns><c>true</c> if the message is complete; otherwise, <c>false</c>.</returns>
		public bool IsCompleteMessage(byte[] buffer, int writePosition, ref int endPosition)
		{
			return IsCompleteMessage(buffer, 0, writePosition, ref endPosition);
		}
		
		/// <summary>
		/// Determines whether the buffer has a complete message in it, given the passed start and end positions.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="startPosition">The start position.</param>
		/// <param name="writePosition">The number of valid bytes in the buffer.</param>
		/// <param name="endPosition">The endPosition.</param>
		/// <returns><c>true</c> if the message is complete; otherwise, <c>false</c>.</returns>
		public bool IsCompleteMessage(byte[] buffer, int startPosition, int writePosition, ref int endPosition)
		{
			// On true, endPosition holds the offset just past the complete message; the framer
			// uses it as the message length.
			return MessageByteChecker.IsCompleteMessage(buffer, startPosition, writePosition, ref endPosition);
		}
		
		/// <summary>
		/// Used when incoming bytes do not fit; the result must cover the bytes already buffered
		/// plus incomingByteCount.
		/// </summary>
		public int GetAppropriateMessageBufferSize(byte[] currentMessageBuffer, byte[] incomingByteBuffer, int incomingByteCount)
		{
			return MessageByteChecker.GetAppropriateBufferSize(currentMessageBuffer, incomingByteBuffer, incomingByteCount);
		}
		
		/// <summary>
		/// Discards the consumed length; use the overload with messageLength to learn how many
		/// bytes were read.
		/// </summary>
		public Message Deserialize(byte[] buffer, int bufferLength)
		{
			int messageLength;
			return Deserialize(buffer, bufferLength, out messageLength);
		}
		
		public Message Deserialize(byte[] buffer, int bufferLength, out int messageLength)
		{
			Message message;
			// The stream wraps the whole buffer, so bytes after bufferLength are visible too;
			// ReadMessage must stop at bufferLength itself.
			using (var stream = new MemoryStream(buffer))
			using (var reader = new JdBinaryReader(stream))
			{
				message = ReadMessage(reader, bufferLength);
				// The stream position after reading is the number of bytes the message took, which
				// may be less than bufferLength.
				messageLength = (int)stream.Position;
			}
			return message;
		}
		
		public byte[] Serialize(Message message)
		{
			using (var stream = new MemoryStream())
			{
				// The writer is disposed before ToArray so that any buffered output reaches the
				// stream first.
				using (var writer = new JdBinaryWriter(stream))
				{
					message.Write(writer);
				}
				return stream.ToArray();
			}
		}

		protected abstract Message ReadMessage(JdBinaryReader reader, int bufferLength);
	}
}
