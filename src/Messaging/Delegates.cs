namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// Raised with the first bytes of a message that is not framed yet.
    /// </summary>
    public delegate void MessageStartedHandler(object sender, byte[] bytes);

    /// <summary>
    /// Raised with each complete message.
    /// </summary>
    public delegate void MessageFramedHandler(object sender, Message message);
}
