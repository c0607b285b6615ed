namespace RallaRia.Core.IO
{
    /// <summary>
    /// Takes count bytes of buffer, starting at index, as they arrive.
    /// </summary>
    public delegate void ByteBufferer(byte[] buffer, int index, int count);
}
