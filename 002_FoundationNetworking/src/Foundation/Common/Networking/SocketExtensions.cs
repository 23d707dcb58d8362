using System.Net.Sockets;
using System.Threading.Tasks;

namespace Foundation.Common.Networking
{
    /// <summary>Task-based socket calls that .NET Framework lacks in these forms.</summary>
    public static class SocketExtensions
    {
        public static Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int size) =>
            Task<int>.Factory.FromAsync(
                (callback, state) => socket.BeginSend(buffer, offset, size, SocketFlags.None, callback, state),
                socket.EndSend,
                null);

        public static Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int size) =>
            Task<int>.Factory.FromAsync(
                (callback, state) => socket.BeginReceive(buffer, offset, size, SocketFlags.None, callback, state),
                socket.EndReceive,
                null);

        public static Task DisconnectAsync(this Socket socket, bool reuseSocket) =>
            Task.Factory.FromAsync(socket.BeginDisconnect, socket.EndDisconnect, reuseSocket, null);
    }
}
