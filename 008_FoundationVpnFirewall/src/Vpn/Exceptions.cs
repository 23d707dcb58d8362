using System;
using Foundation.Common.Networking;

namespace Foundation.Vpn
{
    [Serializable]
    public class VpnException : Exception
    {
        public VpnException(string message) : base(message)
        {
        }

        public VpnException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The configuration for a connect is missing or invalid.</summary>
    [Serializable]
    public class VpnConfigurationException : VpnException
    {
        public VpnConfigurationException(string message) : base(message)
        {
        }
    }

    /// <summary>A connect failed on the network adapter; AdapterStatus says how.</summary>
    [Serializable]
    public class VpnAdapterException : VpnException
    {
        public VpnAdapterException(NetworkAdapterStatus adapterStatus)
            : this(adapterStatus, "Network adapter status: " + adapterStatus, null)
        {
        }

        public VpnAdapterException(string message, Exception innerException)
            : this(NetworkAdapterStatus.Unknown, message, innerException)
        {
        }

        public VpnAdapterException(NetworkAdapterStatus adapterStatus, string message, Exception innerException)
            : base(message, innerException)
        {
            AdapterStatus = adapterStatus;
        }

        public NetworkAdapterStatus AdapterStatus { get; }
    }
}
