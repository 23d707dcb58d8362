namespace Foundation.Common.Networking.Wireless
{
    /// <summary>
    /// The current connection of one wireless interface (from Windows WLAN_CONNECTION_ATTRIBUTES).
    /// The default value stands for "no connection": ProfileName is null.
    /// </summary>
    public struct WlanConnectionInfo
    {
        public WlanConnectionInfo(bool isConnected, string profileName, bool isSecure)
        {
            IsConnected = isConnected;
            ProfileName = profileName;
            IsSecure = isSecure;
        }

        public bool IsConnected { get; }

        /// <summary>The name of the profile (the network) in use.</summary>
        public string ProfileName { get; }

        /// <summary>Whether the connection is protected by security (encryption and authentication).</summary>
        public bool IsSecure { get; }
    }
}
