using System;

namespace Foundation.Networking.IPInterface
{
    /// <summary>The OS's IP interface change notifications; on only between Enable and the matching Disable.</summary>
    public interface IIPInterfaceNotificationSource : IDisposable
    {
        event EventHandler<IPInterfaceRowEventArgs> IPInterfaceChanged;

        void Enable();

        void Disable();
    }
}
