/*
 * Writes MFM sync messages as a 16-bit length, a version byte, a command type byte, command data
 * preceded by its 16-bit size, and a closing checksum byte. The base class writes a zero size with
 * no data, and MfmSyncDataMessage writes its byte array instead.
 */
using RallaRia.Core.IO;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
	public class MfmSyncMessage : Message
	{		
		public const byte MessageVersion = 0x01;

		public MfmSyncMessage(MfmSyncCommandType commandType)
		{
			CommandType = commandType;
		}

		public MfmSyncCommandType CommandType { get; private set; }
		
		public override string Name
		{
			get { return string.Format("MFM {0} Message", CommandType); }
		}
		
		public short Length
		{
			// The 5 covers the version byte, the command type byte, the two-byte data size and the
			// checksum, but not the length field itself.
			get { return (short)(5 + CommandDataLength); }
		}

		protected override void WriteImpl(JdBinaryWriter writer)
		{
			writer.Write(Length);
			writer.Write(MessageVersion);
			writer.Write((byte)CommandType);
			WriteCommandData(writer);
			// The checksum excludes the length, so the running sum of all bytes written is
			// corrected by subtracting both bytes of Length before truncating to a byte.
			writer.Write((byte)(writer.Checksum - (Length >> 8) - (Length & 0xFF)));
		}

		protected virtual void WriteCommandData(JdBinaryWriter writer)
		{
			writer.Write((short)0);
		}
		
		protected virtual short CommandDataLength
		{
			get { return 0; }
		}
	}
	
	public abstract class MfmSyncDataMessage : MfmSyncMessage
	{
		protected MfmSyncDataMessage(MfmSyncCommandType commandType, byte[] data) : base(commandType)
		{
			CommandData = data;
		}
		
		protected byte[] CommandData { get; set; }
		
		protected override void WriteCommandData(JdBinaryWriter writer)
		{
			writer.Write((short)CommandData.Length);
			writer.Write(CommandData);
		}
	}
}
