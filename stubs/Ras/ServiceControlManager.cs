// Stand-in for the Windows service control manager calls (OpenService, QueryServiceStatus,
// StartService in advapi32) behind Foundation.Vpn.Ipsec.Ras.RasServiceConfiguration: Mono has no
// service manager. It knows the services Remote Access needs (RasMan, IKEEXT, RasAgileVpn), all
// stopped at first, as on a Windows where nothing has dialled yet; Start runs one. An unknown name
// fails as OpenService does, with ERROR_SERVICE_DOES_NOT_EXIST.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace Foundation.Vpn.Ipsec.Ras.Internal
{
    public enum ServiceState
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public static class ServiceControlManager
    {
        private const int ErrorServiceDoesNotExist = 1060;

        private static readonly ConcurrentDictionary<string, ServiceState> Services =
            new ConcurrentDictionary<string, ServiceState>(StringComparer.OrdinalIgnoreCase)
            {
                ["RasMan"] = ServiceState.Stopped,
                ["IKEEXT"] = ServiceState.Stopped,
                ["RasAgileVpn"] = ServiceState.Stopped
            };

        /// <summary>Win32Exception (1060) for a service that is not installed.</summary>
        public static ServiceState QueryStatus(string serviceName) =>
            Services.TryGetValue(serviceName, out var state) ? state : throw new Win32Exception(ErrorServiceDoesNotExist);

        public static void Start(string serviceName)
        {
            QueryStatus(serviceName);
            Services[serviceName] = ServiceState.Running;
        }
    }
}
