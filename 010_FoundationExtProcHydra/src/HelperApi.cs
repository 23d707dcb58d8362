using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Foundation.Common.Interop;
using Foundation.ExtProc.Hydra.ComTypes;
using Foundation.Vpn;

namespace Foundation.ExtProc.Hydra
{
    /// <summary>The tunnel's state as the helper reports it (TunnelState).</summary>
    public enum OperationalState
    {
        Idle = TunnelState.Idle,
        Connecting = TunnelState.Connecting,
        Connected = TunnelState.Connected
    }

    /// <summary>An error the helper reports (TunnelError).</summary>
    public enum OperationalError
    {
        OE_ERR_CREDENTIAL_INVALID = TunnelError.OE_ERR_CREDENTIAL_INVALID,
        OE_ERR_CREDENTIAL_EXPIRED = TunnelError.OE_ERR_CREDENTIAL_EXPIRED,
        OE_ERR_CONTENT_ACCESS_DENIED = TunnelError.OE_ERR_CONTENT_ACCESS_DENIED,
        OE_ERR_FIREWAL_ACL_CONFLICT = TunnelError.OE_ERR_FIREWAL_ACL_CONFLICT
    }

    /// <summary>The helper's failures of InitNetworkDevice: HRESULTs of its facility 175 (packet manager).</summary>
    public static class AdapterError
    {
        internal const int Facility = 175;

        public static readonly HRESULT PKTMGR_E_ALREADY_ASSIGNED = Create(1);
        public static readonly HRESULT PKTMGR_E_ADAPTER_NOT_FOUND = Create(2);
        public static readonly HRESULT PKTMGR_E_FAILED_TO_OPEN_ADAPTER_HANDLE = Create(3);
        public static readonly HRESULT PKTMGR_E_ADAPTER_GEN_FAILURE = Create(4);
        public static readonly HRESULT PKTMGR_E_ADAPTER_INCORRECT_PATH = Create(5);

        private static HRESULT Create(int code) => new HRESULT(unchecked((int) (0x80000000u | (Facility << 16) | (uint) code)));
    }

    /// <summary>The adapters the tunnel runs over: the physical one and its virtual (TAP) one, null if none.</summary>
    public sealed class NetworkDeviceInfo
    {
        public NetworkDevice NetDeviceType { get; set; }

        public int PrimaryAdapterIndex { get; set; }

        public int? VirtualAdapterIndex { get; set; }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0}: primary {1}, virtual {2}", NetDeviceType, PrimaryAdapterIndex, VirtualAdapterIndex?.ToString(CultureInfo.InvariantCulture) ?? "none");
    }

    /// <summary>The servers the helper reached and those it failed to.</summary>
    public sealed class ConnectionInfo
    {
        public ICollection<DomainInfo> Connected { get; set; }

        public ICollection<DomainInfo> Failed { get; set; }
    }

    /// <summary>One server by its host name: the error of resolving it and its addresses tried.</summary>
    public sealed class DomainInfo
    {
        public string HostName { get; set; }

        public int Error { get; set; }

        public ICollection<IPConnInfo> Addresses { get; set; }
    }

    /// <summary>One address tried; a default one has no Address.</summary>
    public struct IPConnInfo
    {
        public IPAddress Address { get; set; }

        public int State { get; set; }

        public int ErrorDetail { get; set; }
    }

    /// <summary>The helper process failed, or failed to do what it was asked.</summary>
    [Serializable]
    public class ExtProcException : Exception
    {
        public ExtProcException(string message) : base(message)
        {
        }

        public ExtProcException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The Hydra helper could not be launched; the inner exception says why.</summary>
    [Serializable]
    public class HydraException : VpnException
    {
        public HydraException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Foundation.Common.Interop
{
    public static class ExternalExceptionExtensions
    {
        /// <summary>The failure HRESULT the exception carries, if it carries one.</summary>
        public static bool TryGetHResult(this ExternalException exception, out int value)
        {
            value = exception?.ErrorCode ?? 0;
            return value < 0;
        }
    }
}
