using System;
using Foundation.Common;

namespace Foundation.Networking.UnicastIPAddress
{
    /// <summary>Unicast addresses added, changed and removed.</summary>
    public interface IUnicastIPAddressEvents : IDisposable
    {
        event ValueEventHandler<Common.Networking.UnicastIPAddressRow> RowAdded;

        event ValueEventHandler<Common.Networking.UnicastIPAddressRow> RowChanged;

        event ValueEventHandler<Common.Networking.UnicastIPAddressRow> RowRemoved;
    }
}
