using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Foundation.Annotations;
using JetBrains.Annotations;
using Microsoft.Win32;
using NLog;

namespace Foundation.Networking.Internet
{
    /// <summary>
    ///     Checks the internet connectivity by querying some DNS
    ///     resolver for known hosts.
    /// </summary>
    internal sealed class DnsProbeInternetConnectionCheckingStrategy : IInternetConnectionCheckingStrategy
    {
        /// <summary>
        ///     The duration after which probing is considered as failed.
        /// </summary>
        private const int DnsProbeTimeoutMilliseconds = 500;

        /// <summary>
        ///     Is used when the NLA configuration can not be read.
        /// </summary>
        private const string DefaultDnsProbeHost = "dns.msftncsi.com";

        /// <summary>
        ///     Is used when the NLA configuration can not be read.
        /// </summary>
        private const string DefaultDnsProbeContent = "131.107.255.255";

        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     The host to probe.
        /// </summary>
        [NotNull]
        private readonly string _dnsProbeHost;

        /// <summary>
        ///     The expected resolved address.
        /// </summary>
        [NotNull]
        private readonly IPAddress _dnsProbeContent;

        /// <summary>
        /// The system's own probe host and address are preferred. If either is missing or the
        /// address does not parse, both built-in defaults are used together.
        /// </summary>
        public DnsProbeInternetConnectionCheckingStrategy()
        {
            if (ReadNlaConfig(out string? host, out string? content) &&
                IPAddress.TryParse(content, out IPAddress address))
            {
                _dnsProbeHost = host!;
                _dnsProbeContent = address;
                Logger.Trace($"DNS Probe Host: {_dnsProbeHost}; Content: {_dnsProbeContent}");
            }
            else
            {
                _dnsProbeHost = DefaultDnsProbeHost;
                _dnsProbeContent = IPAddress.Parse(DefaultDnsProbeContent);
                Logger.Trace("Fallback to default configuration");
            }
        }

        /// <inheritdoc />
        public bool IsConnectedToInternet
        {
            get
            {
                // Whichever finishes first wins, so a slow lookup yields false after 500 ms. The
                // lookup keeps running in the background, and the getter blocks the caller.
                bool connected = Task.WhenAny(ProbeDnsAsync(), TimeoutAsync()).Unwrap().GetAwaiter().GetResult();

                Logger.Trace<string, bool>("{0} is {1}", nameof(IsConnectedToInternet), connected);
                return connected;
            }
        }

        private static async Task<bool> TimeoutAsync()
        {
            await Task.Delay(DnsProbeTimeoutMilliseconds).ConfigureAwait(false);
            return false;
        }

        /// <summary>
        ///     Reads the configuration used by the Windows Network Location Awareness service.
        /// </summary>
        /// <param name="dnsProbeHost">The host used for DNS probing.</param>
        /// <param name="dnsProbeContent">The expected probe response content.</param>
        /// <returns>
        ///     <c>true</c> if the configuration was read successfully; <c>false</c> otherwise.
        /// </returns>
        private static bool ReadNlaConfig(out string? dnsProbeHost, out string? dnsProbeContent)
        {
            Logger.Trace("ReadNlaConfig");

            try
            {
                // A missing key returns null rather than throwing, and leads to the fallback.
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\services\NlaSvc\Parameters\Internet"))
                {
                    if (key != null)
                    {
                        dnsProbeHost = key.GetValue("ActiveDnsProbeHost") as string;
                        dnsProbeContent = key.GetValue("ActiveDnsprobeContent") as string;
                        // Both values must be non-empty, otherwise the defaults are used.
                        return !string.IsNullOrEmpty(dnsProbeHost) && !string.IsNullOrEmpty(dnsProbeContent);
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn(ex);
                // Unable to open the key or access its values: use fallback
            }

            Logger.Trace("ReadNlaConfig: Was unable to read NLA config.");

            dnsProbeHost = dnsProbeContent = null;
            return false;
        }

        /// <summary>
        ///     Performs a DNS probe.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if the probe was successful; <c>false</c> otherwise.
        /// </returns>
        private async Task<bool> ProbeDnsAsync()
        {
            try
            {
                IPHostEntry hostEntry = await Dns.GetHostEntryAsync(_dnsProbeHost).ConfigureAwait(false);
                // Any resolved address may match: a host often resolves to IPv6 addresses too, listed
                // before the expected one.
                return hostEntry.AddressList.Contains(_dnsProbeContent);
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }
    }
}
