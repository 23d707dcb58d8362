#region Using Directives

using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceProcess;
using Foundation.Backend;
using Foundation.Backend.OAuth;
using Foundation.Common;
using Foundation.Common.Caching;
using Foundation.Common.Collections.Entities;
using Foundation.Common.Environment;
using Foundation.Common.Exceptions;
using Foundation.Common.Extensions;
using Foundation.Common.Helper;
using Foundation.Common.Virtualization;
using Foundation.ServiceDiscovery;
using Calnoren.Common.Json;
using NLog;
using Foundation.Common.Net;
using Foundation.Common.Serialization;
using Foundation.Common.Terminal;
using Foundation.Common.Threading;
using Foundation.Common.Types;
using Foundation.Common.Validation;
using Foundation.Common.Web;
using Foundation.Premium;
using Foundation.Rpc.Exceptions;
using Foundation.Sdk;
using Foundation.Tracking;
using Foundation.Update;
using Foundation.Vpn.Analytics.Payload;
using Calnoren.Common.Helper;
using Calnoren.Common.Rpc;
using Calnoren.Common.Rpc.Types;
using Calnoren.Common.Support;
using Calnoren.Service.Helper;
using Calnoren.Service.Support;
using Calnoren.Service.Tracking;
using Calnoren.Service.Update;
using Calnoren.Service.VPN.Analytics.Session;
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
  /// <summary>
  /// Product settings that supply the default virtual location code.
  /// </summary>
  internal sealed class ProductSettingsImpl : IProductSettings
  {
    public ProductSettingsImpl()
    {
      // The code is a fixed string set once; the property has no setter, so it cannot change
      // afterwards.
      DefaultVirtualLocationCode = "DEFAULT_VIRTUAL_LOCATION_CODE";
    }

    public string DefaultVirtualLocationCode { get; }
  }
}
