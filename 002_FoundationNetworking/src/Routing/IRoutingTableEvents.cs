using System;
using Foundation.Common;
using Foundation.Common.Networking;

namespace Foundation.Networking.Routing
{
    /// <summary>Routes added, changed and removed.</summary>
    public interface IRoutingTableEvents : IDisposable
    {
        event ValueEventHandler<IPForwardRow> RowAdded;

        event ValueEventHandler<IPForwardRow> RowChanged;

        event ValueEventHandler<IPForwardRow> RowRemoved;
    }
}
