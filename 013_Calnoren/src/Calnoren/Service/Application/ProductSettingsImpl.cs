/*
 * Supplies product settings through `IProductSettings`. The only value is
 * `DefaultVirtualLocationCode`, a fixed string set once in the constructor. It cannot change
 * afterwards because the property has no setter.
 */
#region Using Directives

using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceProcess;
using Foundation.Backend;
using Foundation.Common;
using Foundation.Common.Extensions;
using Foundation.ServiceDiscovery;
using NLog;
using Foundation.Common.Serialization;
using Foundation.Common.Threading;
using Foundation.Common.Web;
using Foundation.Premium;
using Foundation.Sdk;
using Foundation.Tracking;
using Foundation.Update;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Service.Support;
using Microsoft.Win32;
using Calnoren.Common;
using Calnoren.Common.Wcf;
using Calnoren.Service.VPN;
using Calnoren.Service.Backend;
using Foundation.Vpn;
using static System.Environment;

#endregion

namespace Calnoren.Service.Application
{
  internal sealed class ProductSettingsImpl : IProductSettings
  {
    public ProductSettingsImpl()
    {
      DefaultVirtualLocationCode = "DEFAULT_VIRTUAL_LOCATION_CODE";
    }

    /// <summary>
    /// Get-only, so its value is exactly the literal assigned in the constructor.
    /// </summary>
    public string DefaultVirtualLocationCode { get; }
  }
}
