using System.Net;

namespace RallaRia.Core.Network
{
    /// <summary>
    /// Raised when a connection closes, with the end point it was connected to.
    /// </summary>
    public delegate void CloseConnectionHandler(object sender, EndPoint remoteEndPoint);

    /// <summary>
    /// Called for each connection that a server accepts.
    /// </summary>
    public delegate void TcpServerEventDelegate(object sender, TcpServerEventArgs e);

    /// <summary>
    /// Called with an error that a server met while accepting.
    /// </summary>
    public delegate void TcpServerApplicationErrorDelegate(object sender, TcpApplicationErrorEventArgs e);
}
