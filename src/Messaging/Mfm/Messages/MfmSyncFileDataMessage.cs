/*
 * Carries a chunk of upload file bytes. Its command data is the first length bytes of the given
 * array, reused as is when length equals the array size and copied otherwise.
 */
using System;
using System.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
	public class MfmSyncFileDataMessage : MfmSyncDataMessage
	{
		public MfmSyncFileDataMessage(byte[] data, int length) : base(MfmSyncCommandType.UploadFileData, GetFileCommandData(data, length))
		{			
		}
		
		public MfmSyncFileDataMessage(byte[] data) : this(data, data.Length)
		{					
		}

		public MfmSyncFileDataMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) : base(commandType, GetFileCommandData(commandLength, reader))
		{			
		}

		public byte[] Data
		{
			get { return CommandData; }
		}
		
		private static byte[] GetFileCommandData(short commandLength, BinaryReader reader)
		{
			return GetFileCommandData(reader.ReadBytes(commandLength), commandLength);
		}
		
		private static byte[] GetFileCommandData(byte[] data, int length)
		{
			// Because the caller's array is kept, later changes to that array show in the message.
			if (length == data.Length)
			{
				return data;
			}
			
			var commandData = new byte[length];
			Array.Copy(data, commandData, length);
			return commandData;
		}

		protected override short CommandDataLength
		{
			get { return (short)Data.Length; }
		}
	}
}
