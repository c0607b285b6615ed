/*
 * Carries an upload file name as a data message whose command data is one encoding byte (0x00
 * ASCII, 0x01 UTF-8) followed by the encoded name. The reading constructor decodes the stream text
 * and encodes it again through the same path as the string constructors. FileName and
 * FileNameEncoding decode CommandData on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
	public class MfmSyncFileNameMessage : MfmSyncDataMessage
	{
		private const byte AsciiEncodingByte = 0x00;
		private const byte Utf8EncodingByte = 0x01;
		
		public MfmSyncFileNameMessage(string fileName) : this(fileName, Encoding.UTF8)
		{			
		}
		
		public MfmSyncFileNameMessage(string fileName, Encoding fileNameEncoding) : base(MfmSyncCommandType.UploadFileName, GetFileNameCommandData(fileName, fileNameEncoding))
		{			
		}
		
		public MfmSyncFileNameMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) : base(commandType, GetFileNameCommandData(commandLength, reader))
		{			
		}
		
		public string FileName
		{
			get { return GetFileNameFromCommandData(); }
		}
		
		public Encoding FileNameEncoding
		{
			get { return GetFileNameEncoding(CommandData[0]); }
		}
		
		private static byte[] GetFileNameCommandData(short commandLength, BinaryReader reader)
		{
			Encoding fileNameEncoding = GetFileNameEncoding(reader.ReadByte());
			// commandLength counts the encoding byte, so a length of 9 leaves eight bytes of name
			// text.
			return GetFileNameCommandData(fileNameEncoding.GetString(reader.ReadBytes(commandLength - 1)), fileNameEncoding);
		}
		
		private static byte[] GetFileNameCommandData(string fileName, Encoding fileNameEncoding)
		{
			// Encodings other than ASCII and UTF-8 throw NotSupportedException, since the command
			// byte can express only those two.
			if (!Equals(fileNameEncoding, Encoding.ASCII) && !Equals(fileNameEncoding, Encoding.UTF8))
			{
				throw new NotSupportedException();
			}
			
			byte encoding = GetFileNameEncodingCommandByte(fileNameEncoding);
			var data = new List<byte> { encoding };
			data.AddRange(fileNameEncoding.GetBytes(fileName));
			return data.ToArray();
		}

		private string GetFileNameFromCommandData()
		{
			// Skips the leading encoding byte, so CommandData must hold at least that byte.
			var fileNameBytes = new byte[CommandData.Length - 1];
			Array.Copy(CommandData, 1, fileNameBytes, 0, CommandData.Length - 1);
			return FileNameEncoding.GetString(fileNameBytes);
		}
		
		private static Encoding GetFileNameEncoding(byte encodingByte)
		{
			// Every byte except 0x00 decodes as UTF-8.
			return encodingByte == AsciiEncodingByte ? Encoding.ASCII : Encoding.UTF8;
		}
		
		private static byte GetFileNameEncodingCommandByte(Encoding fileNameEncoding)
		{
			return Equals(fileNameEncoding, Encoding.ASCII) ? AsciiEncodingByte : Utf8EncodingByte;
		}
		
		protected override short CommandDataLength
		{
			// Add 1 for the encoding byte
			get { return (short)(1 + FileNameEncoding.GetByteCount(FileName)); }
		}
	}
}
