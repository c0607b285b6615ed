namespace RallaRia.Core.Messaging.Mfm
{
    using RallaRia.Core.Messaging.Mfm.Messages;
    using IO;
    using System;

    /// <include file="../Documention.xml" path="documentation/class[@name='MfmSyncProtocol']/*" />
    public class MfmSyncProtocol : MessageProtocol
    {
        /// <summary>
        /// Constructs a standard MFM sync protocol with a two byte length checker
        /// </summary>
        public MfmSyncProtocol() :
            base(
                PrependedLengthMessageByteChecker.CreateTwoByteLengthChecker())
        {
        }

          /// <summary>
        /// The action to read in and parse tthe MFM sync message to send
        /// </summary>
        /// <param name="reader">JdBinaryReader used to parse in the data</param>
        /// <param name="bufferLength">the length of the data buffer length in bytes</param>
        /// <returns>A fully paresed message of the correct Message sub type</returns>
        protected override Message ReadMessage(JdBinaryReader reader, int bufferLength)
        {
            // the bufferLength argument to this method is the number of bytes sent by the client. However, we need
            // the real byte size from the header contained in the message here because the platform can read packets 
            // in such a way that the bufferLength does not match.
            short length = reader.ReadInt16();

            // Now read the header
            byte version = reader.ReadByte();
            // Header layout: 2-byte total length, then 1-byte version, 1-byte command and 2-byte
            // payload length. Unknown command values do not throw; they fall to the default case.
            MfmSyncCommandType commandType = (MfmSyncCommandType)reader.ReadByte();
            short payloadLength = reader.ReadInt16();

            Message message;
            // Only these four command types read a payload. All others become a bare
            // MfmSyncMessage, and the version byte is dropped.
            switch (commandType)
            {
                case MfmSyncCommandType.Version:
                    message = new MfmSyncVersionMessage(version, commandType, payloadLength, reader);
                    break;
                case MfmSyncCommandType.UploadFileName:
                    message = new MfmSyncFileNameMessage(version, commandType, payloadLength, reader);
                    break;
                case MfmSyncCommandType.UploadFileData:
                    message = new MfmSyncFileDataMessage(version, commandType, payloadLength, reader);
                    break;
                case MfmSyncCommandType.DeviceIdentifier:
                    message = new MfmSyncDeviceIdentityMessage(version, commandType, payloadLength, reader);
                    break;
                default:
                    // Default messages are read with no payload, so the checksum byte follows the
                    // header directly.
                    message = new MfmSyncMessage(commandType);
                    break;
            }
            // The trailing checksum byte is consumed so the reader ends past this message.
            VerifyChecksum(reader, length);
            return message;
        }

          /// <summary>
        /// Reads the checksum at the end of the buffer during the parseing of a message
        /// </summary>
        /// <param name="reader">The reader in the current thread</param>
        /// <param name="length">length of the total incoming buffer</param>
        private static void VerifyChecksum(JdBinaryReader reader, short length)
        {
            // Checksum is the last byte
            reader.ReadByte();
        }

        /// <summary>
        /// Overload of the base name property
        /// </summary>
        public override string Name
        {
            // Overridden by the server protocols with their own names.
            get { return "MFM Sync Protocol"; }
        }
    }
}
