namespace RallaRia.Core.Messaging
{
    /// <summary>
    /// Turns messages into text and back.
    /// </summary>
    public interface IMessageSerializer
    {
        string Serialize<T>(T message);

        T Deserialize<T>(string text);

        bool CanDeserialize<T>(string xml);
    }
}
