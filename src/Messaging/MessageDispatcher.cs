/*
 * Abstract base that routes a Message received on an IMessageConnection.
 */
namespace RallaRia.Core.Messaging
{
    public abstract class MessageDispatcher
    {

        public abstract void Dispatch(IMessageConnection connection, Message message);

    }
}
