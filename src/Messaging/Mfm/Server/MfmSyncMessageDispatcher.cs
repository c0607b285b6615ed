namespace RallaRia.Core.Messaging.Mfm.Server
{
    using System;
    using System.Linq;
    using System.Threading;
    using RallaRia.Core.Messaging.Mfm.Messages;
    using RallaRia.Core.Util;

    /// <include file="../../Documention.xml" path="documentation/class[@name='MfmSyncDispatcher']/*" />
    public class MfmSyncMessageDispatcher : MessageDispatcher
    {
        private readonly Action<string> _logger;
        private readonly bool _randomizeBytesDispatched;

        /// <include file="../../Documention.xml" path="documentation/class[@name='MfmSyncDispatcher']/Constructors/*" />
        public MfmSyncMessageDispatcher(Action<string> logger) :
            this(logger, false)
        {
        }
        /// <include file="../../Documention.xml" path="documentation/class[@name='MfmSyncDispatcher']/Constructors/*" />
        public MfmSyncMessageDispatcher(Action<string> logger, bool randomizeBytesDispatched)
        {
            _logger = logger;
            _randomizeBytesDispatched = randomizeBytesDispatched;
        }
        /// <summary>
        /// Overload to the base dispatch method
        /// Dispatch the action from the connection.
        /// </summary>
        /// <param name="connection"> the IMessageConnection in the context of the current thread calling the action</param>
        /// <param name="message">the message to be sent across the connection</param>
        public override void Dispatch(IMessageConnection connection, Message message)
        {
            // Anything that is not a sync message is dropped; nothing is sent or logged.
            MfmSyncMessage syncMessage = message as MfmSyncMessage;
            
            if(syncMessage == null)
            {
                return;
            }
            // Logging happens before sending, in both paths.
            LogMessage(syncMessage );
            
            if (_randomizeBytesDispatched == false)
            {
                // send the message through the connection
                connection.Send(message);
            }
            else
            {
                /*          
                 *  This call path allows for the sending of a message in such a way 
                 *  that it breaks the message into several different packets. Rather
                 *  than sending the message in one large chunk, it is broken up into 
                 *  smaller buffers which are sent consecutively across the
                 *  connection. The size of the buffers are artificially 
                 *  randomized to ensure that a variety of edge cases are tested.
                 *  This method is used primarily to ensure that the protocol can
                 *  properly handle buffering behavior associated with real world
                 *  systems, which do not always send a complete message in one 
                 *  attempt to transmit.
                 */

                //generate a new random
                Random random = new Random(24);

                // The fixed seed gives the same sequence of chunk sizes and delays on every run.
                byte[] rawData = new MfmSyncProtocol().Serialize(syncMessage);
                // The upper bound of Next is exclusive, so the size is 1 to Length-2; a 12-byte
                // message gives 1 to 10. Messages shorter than 2 bytes make Next throw.
                var dispatchList = Algorithm.Partition(rawData, random.Next(1, rawData.Length-1));

                foreach (var chunk in dispatchList)
                {
                    connection.Send(chunk.ToArray());
                    // Waits 0 to 24 ms between chunks so they are less likely to arrive together.
                    Thread.Sleep(random.Next(0,25));
                }
            }
        }

        private void LogMessage(MfmSyncMessage message)
        {
            // A null logger turns logging off.
            if (_logger == null || message == null)
            {
                return;
            }

            // The casts rely on each command type arriving as its matching subclass, as
            // MfmSyncProtocol builds them.
            switch (message.CommandType)
            {
                case MfmSyncCommandType.Version:
                    {
                        _logger(string.Format("Sending version: {0}", ((MfmSyncVersionMessage)message).Version));
                        break;
                    }
                case MfmSyncCommandType.UploadFileName:
                    {
                        _logger(string.Format("Sending filename: {0}", ((MfmSyncFileNameMessage)message).FileName));
                        break;
                    }
                case MfmSyncCommandType.UploadFileData:
                    {
                        _logger(string.Format("Sending payload: [{0} bytes]", ((MfmSyncFileDataMessage)message).Data.Length));
                        break;
                    }
                case MfmSyncCommandType.DeviceIdentifier:
                    {
                        // Only the identity length is logged, never its value.
                        _logger(string.Format("Sending payload: [{0} bytes]", ((MfmSyncDeviceIdentityMessage)message).Identity.Length));
                        break;
                    }
                default:
                    {
                        _logger(string.Format("Sending message: {0}", message.CommandType));
                        break;
                    }
            }
        }
    }
}
