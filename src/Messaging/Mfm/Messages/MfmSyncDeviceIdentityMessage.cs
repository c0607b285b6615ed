/*
 * Carries a device identity string as a data message whose command data is one encoding byte, 0x00
 * for ASCII and 0x01 for UTF-8, followed by the encoded text. Whether built from a string or read
 * from a stream, the data is always rebuilt by encoding the string again. Identity and
 * DeviceIdentityEncoding decode it back on each access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
	public class MfmSyncDeviceIdentityMessage : MfmSyncDataMessage
	{
		private const byte AsciiEncodingByte = 0x00;
		private const byte Utf8EncodingByte = 0x01;

		public MfmSyncDeviceIdentityMessage(string deviceIdentity) : this(deviceIdentity, Encoding.UTF8)
		{
		}
		
		public MfmSyncDeviceIdentityMessage(string deviceIdentity, Encoding deviceIdentityEncoding) : base(MfmSyncCommandType.DeviceIdentifier, GetDeviceIdentityCommandData(deviceIdentity, deviceIdentityEncoding))
		{			
		}
		
		public MfmSyncDeviceIdentityMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) : base(commandType, GetDeviceIdentityCommandData(commandLength, reader))
		{
		}
		
		public string Identity
		{
			get { return GetDeviceIdentityFromCommandData(); }
		}
		
		public Encoding DeviceIdentityEncoding
		{
			get { return GetDeviceIdentityEncoding(CommandData[0]); }
		}
		
		private static byte[] GetDeviceIdentityCommandData(short commandLength, BinaryReader reader)
		{
			Encoding deviceIdentityEncoding = GetDeviceIdentityEncoding(reader.ReadByte());
			// The length read from the message includes the encoding byte, so one less is read as
			// text; for example, a length of 5 reads four text bytes.
			return GetDeviceIdentityCommandData(deviceIdentityEncoding.GetString(reader.ReadBytes(commandLength - 1)), deviceIdentityEncoding);
		}
		
		private static byte[] GetDeviceIdentityCommandData(string deviceIdentity, Encoding deviceIdentityEncoding)
		{
			// Only ASCII and UTF-8 have an encoding byte, so any other encoding throws.
			if (!Equals(deviceIdentityEncoding, Encoding.ASCII) && !Equals(deviceIdentityEncoding, Encoding.UTF8))
			{
				throw new NotSupportedException();
			}
			
			byte encoding = GetDeviceIdentityEncodingCommandByte(deviceIdentityEncoding);
			var data = new List<byte> { encoding };
			data.AddRange(deviceIdentityEncoding.GetBytes(deviceIdentity));
			return data.ToArray();
		}
		
		private string GetDeviceIdentityFromCommandData()
		{
			var identityBytes = new byte[CommandData.Length - 1];
			Array.Copy(CommandData, 1, identityBytes, 0, CommandData.Length - 1);
			return DeviceIdentityEncoding.GetString(identityBytes);
		}
		
		private static Encoding GetDeviceIdentityEncoding(byte encodingByte)
		{
			// Any byte other than 0x00, not only 0x01, is read as UTF-8.
			return encodingByte == AsciiEncodingByte ? Encoding.ASCII : Encoding.UTF8;
		}

		private static byte GetDeviceIdentityEncodingCommandByte(Encoding deviceIdentityEncoding)
		{
			return Equals(deviceIdentityEncoding, Encoding.ASCII) ? AsciiEncodingByte : Utf8EncodingByte;
		}
		
		protected override short CommandDataLength
		{
			// Add 1 for the encoding byte
			get { return (short)(1 + DeviceIdentityEncoding.GetByteCount(Identity)); }
		}
	}
}
