/*
 * Creates IPv4 TCP stream sockets and disposes them when they are handed back, rejecting a null
 * socket first.
 */
using System.Net.Sockets;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Networking.Sockets
{
    /// <inheritdoc />
    public sealed class DefaultSocketFactory : ISocketFactory
    {
        /// <inheritdoc />
        public Socket CreateSocket()
        {
            // The InterNetwork family limits these sockets to IPv4 endpoints.
            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <inheritdoc />
        public void DestroySocket([NotNull] Socket socket)
        {
            socket.NotNull(nameof(socket));

            socket.Dispose();
        }
    }
}
