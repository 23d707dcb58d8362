/*
 * Gives the NetFilter firewall SDK a fixed driver name and handler thread count.
 */
using Foundation.Firewall.NetFilter;

namespace Calnoren.Service.Backend
{
  internal sealed class CustomFirewallSdkParameters : INetFilterSdkParameters
  {
    public string DriverName => "ZentaVik5 NetFilter";

    public uint HandlerThreads => 0;
  }
}
