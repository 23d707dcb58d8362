/*
 * Copies the host's current per-host connection results into a connection log consumer. Connected
 * hosts are logged first, then failed ones. Each address a host reports gets its own entry, and a
 * host that reports none gets a single entry with IPAddress.Any.
 */
using System.Net;
using System.Runtime.InteropServices;
using Foundation.Annotations;
using Foundation.Common.Interop;
using Foundation.ExtProc.Hydra;

namespace Foundation.Vpn.Hydra
{
    internal static class HydraConnectionLogHelper
    {
        public static void FillConnectionLog([NotNull] AFVpn host, [NotNull] IVpnConnectionLogConsumer connectionLogConsumer)
        {
            Check.NotNull(host, nameof(host));
            Check.NotNull(connectionLogConsumer, nameof(connectionLogConsumer));

            try
            {
                var connectionInfo = host.QueryConnectionInfo();

                foreach (var hostInfo in connectionInfo.Connected)
                {
                    if (hostInfo.Addresses != null && hostInfo.Addresses.Count != 0)
                    {
                        foreach (var ipInfo in hostInfo.Addresses)
                        {
                            // Each address entry carries its own state and error detail next to
                            // the host-level error; the port is always 443.
                            connectionLogConsumer.AddEntry(new VpnConnectionLogEntry(hostInfo.HostName, hostInfo.Error, ipInfo.Address, 443, ipInfo.State, ipInfo.ErrorDetail));
                        }
                    }
                    else
                    {
                        // Without addresses, the host error fills both error fields and the detail
                        // is 0.
                        connectionLogConsumer.AddEntry(new VpnConnectionLogEntry(hostInfo.HostName, hostInfo.Error, IPAddress.Any, 443, hostInfo.Error, 0));
                    }
                }

                foreach (var hostInfo in connectionInfo.Failed)
                {
                    if (hostInfo.Addresses != null && hostInfo.Addresses.Count != 0)
                    {
                        foreach (var ipInfo in hostInfo.Addresses)
                        {
                            connectionLogConsumer.AddEntry(new VpnConnectionLogEntry(hostInfo.HostName, hostInfo.Error, ipInfo.Address, 443, ipInfo.State, ipInfo.ErrorDetail));
                        }
                    }
                    else
                    {
                        connectionLogConsumer.AddEntry(new VpnConnectionLogEntry(hostInfo.HostName, hostInfo.Error, IPAddress.Any, 443, hostInfo.Error, 0));
                    }
                }
            }
            catch (ExtProcException)
            {
            }
            catch (InvalidComObjectException)
            {
            }
        }
    }
}
