/*
 * Collects received byte chunks in a growable buffer and frames messages from its front. Each
 * chunk is appended, then Protocol is asked repeatedly whether a complete message starts at offset
 * 0. Each message found is deserialized, passed to MessageFramed, and has its bytes removed.
 * MessageStarted fires on the first non-empty chunk after each framed message, but only when a
 * handler is attached.
 */
using System;

namespace RallaRia.Core.Messaging
{
	public class MessageFramer
	{
		private int _messageWritePosition;
		private int _messageEndPosition;
		private bool _messageStarted;
		private byte[] _messageBuffer;
		
		public MessageFramer(MessageProtocol protocol)
		{
			if (protocol == null)
			{
				throw new ArgumentNullException();
			}
			Protocol = protocol;
		}
		
		public event MessageStartedHandler MessageStarted;
		
		public event MessageFramedHandler MessageFramed;
		
		public MessageProtocol Protocol { get; private set; }
		
		public void BufferAndFrameBytes(byte[] bytes, int count)
		{
			if (count == 0)
			{
				return;
			}
			
			if (_messageStarted == false && MessageStarted != null)
			{
				_messageStarted = true;
				MessageStarted(this, bytes);
			}
			BufferBytes(bytes, count);
			FrameCompleteMessages();
		}

		private void FrameCompleteMessages()
		{
			// The protocol may pull _messageEndPosition back through the ref argument to where the
			// first message ends. BufferBytes and ShiftMessageBufferBytes set it back to the write
			// position before the next check.
			while (Protocol.IsCompleteMessage(_messageBuffer, _messageWritePosition, ref _messageEndPosition))
			{
				try
				{
					if (MessageFramed != null)
					{
						MessageFramed(this, Protocol.Deserialize(_messageBuffer, _messageEndPosition));
					}
				}
				finally
				{
					// Running this in finally means a throwing handler or deserializer still
					// leaves the consumed bytes removed and the started flag cleared.
					_messageStarted = false;
					PackBuffer();
				}
			}
		}

		private void BufferBytes(byte[] buffer, int count)
		{
			if (_messageBuffer == null)
			{
				_messageBuffer = new byte[1024];
			}
			// The protocol chooses the new size, and the valid bytes already held are copied
			// across. The incoming array is always read from its index 0.
			if (count + _messageWritePosition > _messageBuffer.Length)
			{
				var newMessageBuffer = new byte[Protocol.GetAppropriateMessageBufferSize(_messageBuffer, buffer, count)];
				Buffer.BlockCopy(_messageBuffer, 0, newMessageBuffer, 0, _messageWritePosition);
				_messageBuffer = newMessageBuffer;
			}
			Buffer.BlockCopy(buffer, 0, _messageBuffer, _messageWritePosition, count);
			_messageWritePosition += count;
			_messageEndPosition = _messageWritePosition;
		}

		private void PackBuffer()
		{
			if (_messageWritePosition != _messageEndPosition)
			{
				ShiftMessageBufferBytes();
			}
			else
			{
				ResetMessageBuffer();
			}
		}

		private void ShiftMessageBufferBytes()
		{
			// Example: write 30 and end 20 move bytes 20..29 down to 0..9, and both positions end
			// at 10 for the next completeness check.
			Buffer.BlockCopy(_messageBuffer, _messageEndPosition, _messageBuffer, 0, _messageWritePosition - _messageEndPosition);
			int clearIndex = _messageBuffer.Length - _messageEndPosition;
			Array.Clear(_messageBuffer, clearIndex, _messageBuffer.Length - clearIndex);
			_messageWritePosition -= _messageEndPosition;
			_messageEndPosition = _messageWritePosition;
		}

		private void ResetMessageBuffer()
		{
			Array.Clear(_messageBuffer, 0, _messageBuffer.Length);
			_messageWritePosition = 0;
			_messageEndPosition = 0;
		}

	}
}
