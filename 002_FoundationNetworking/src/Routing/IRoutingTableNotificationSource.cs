using System;

namespace Foundation.Networking.Routing
{
    /// <summary>The OS's route change notifications; on only between Enable and the matching Disable.</summary>
    public interface IRoutingTableNotificationSource : IDisposable
    {
        event EventHandler<IPForwardRowEventArgs> RoutingTableChanged;

        void Enable();

        void Disable();
    }
}
