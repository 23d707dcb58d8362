using System;

namespace Foundation.Networking
{
    public interface INetworkEvents
    {
        /// <summary>Raised when the connectivity of a network connection changes; the arguments are empty.</summary>
        event EventHandler ConnectivityChanged;
    }
}
