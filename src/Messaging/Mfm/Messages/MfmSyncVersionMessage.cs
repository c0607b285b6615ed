/*
 * Carries major, minor and build numbers as six bytes of command data, two per value as converted
 * by ConverterUtil. The getters read them back from fixed offsets 0, 2 and 4.
 */
using System.Collections.Generic;
using System.IO;
using RallaRia.Core.Util;

namespace RallaRia.Core.Messaging.Mfm.Messages
{
	public class MfmSyncVersionMessage : MfmSyncDataMessage
	{
		/// <summary>
		/// Matches the six bytes built below, and CommandDataLength reports it regardless of
		/// CommandData's actual size.
		/// </summary>
		private const short VersionLength = 6;

		public MfmSyncVersionMessage(short major, short minor, short build) : base(MfmSyncCommandType.Version, GetVersionCommandData(major, minor, build))
		{			
		}

		public MfmSyncVersionMessage(byte version, MfmSyncCommandType commandType, short commandLength, BinaryReader reader) : base(commandType, GetVersionCommandData(commandLength, reader))
		{			
		}

		public short Major
		{
			get { return ConverterUtil.ToInt16(CommandData, 0, 2); }
		}
		
		public short Minor
		{
			get { return ConverterUtil.ToInt16(CommandData, 2, 2); }
		}
		
		public short Build
		{
			get { return ConverterUtil.ToInt16(CommandData, 4, 2); }
		}
		
		public string Version
		{
			get { return string.Format("{0}.{1}.{2}", Major, Minor, Build); }
		}
		
		private static byte[] GetVersionCommandData(short commandLength, BinaryReader reader)
		{
			// commandLength is not used here. Three 16-bit values are read with BinaryReader,
			// which is little-endian, and are then re-encoded by ConverterUtil.
			return GetVersionCommandData(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16());
		}
		
		private static byte[] GetVersionCommandData(short major, short minor, short build)
		{
			var data = new List<byte>();
			data.AddRange(ConverterUtil.ToBytes(major));
			data.AddRange(ConverterUtil.ToBytes(minor));
			data.AddRange(ConverterUtil.ToBytes(build));
			return data.ToArray();
		}

		protected override short CommandDataLength
		{
			get { return VersionLength; }
		}
	}
}
