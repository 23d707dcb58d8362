/*
 * Stops the VPN connection and restores it after suspend or a network change. Both steps are
 * awaited helpers that log failures and do not rethrow. Reconnect runs under `_uiConnectedLock`,
 * so it is serialized with other code that holds that lock. It only acts when the VPN is down, was
 * connected before, and a UI client connects within the timeout.
 */
#region Using Directives

using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Extensions;
using Foundation.Common.Threading;
using Foundation.Premium;
using Foundation.Rpc;
using Foundation.Tracking;
using Foundation.Update;
using Foundation.Vpn;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using NLog;

#endregion

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl
    : IManagementChannel
  {
    private async Task AsyncDisconnectClient()
    {
      // Any exception is logged and swallowed, so the returned task never faults and callers need
      // no handler of their own.
      try
      {
        await _vpnConnectionService.Disconnect(SuspendCause.UNSPECIFIED);
      }
      catch (Exception e)
      {
        Logger.Error(e, "async client disconnect failed");
      }
    }

    private async Task TryReconnect()
    {
      using (await _uiConnectedLock.LockAsync())
      {
        // Both conditions must hold: a VPN that is already connected is left alone, and a
        // connection the user never had, either live or before suspend, is not started.
        if (_vpnConnectionService.IsDisconnected() && (_wasConnected.Value || _wasConnectedBeforeSuspend))
        {
          // If no UI client connects within `UiClientConnectTimeout`, the method returns without
          // reconnecting.
          if (await WaitForUiClientConnected(UiClientConnectTimeout))
          {
            try
            {
              // It reconnects to the last stored virtual location.
              await InternalConnectTo(_virtualLocation.Value, "net changed, but now UI and VPN are connected again -> reconnect to vpn");
            }
            catch (Exception exception)
            {
              Logger.Error(exception, "network unavailable or reconnect failed", nameof(_wasConnectedBeforeSuspend));
            }
          }
        }
      }
    }
  }
}
