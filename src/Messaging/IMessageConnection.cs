namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// A connection that messages, or raw bytes, can be sent on.
    /// </summary>
    public interface IMessageConnection
    {
        void Send(Message message);

        void Send(byte[] bytes);
    }
}
