using System;

namespace Foundation.Networking.UnicastIPAddress
{
    /// <summary>The OS's unicast address change notifications; on only between Enable and the matching Disable.</summary>
    public interface IUnicastIPAddressNotificationSource : IDisposable
    {
        event EventHandler<UnicastIPAddressRowEventArgs> UnicastIPAddressChanged;

        void Enable();

        void Disable();
    }
}
