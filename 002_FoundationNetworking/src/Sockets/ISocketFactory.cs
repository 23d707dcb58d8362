using System.Net.Sockets;

namespace Foundation.Networking.Sockets
{
    public interface ISocketFactory
    {
        Socket CreateSocket();

        void DestroySocket(Socket socket);
    }
}
