namespace Foundation.Networking.Wireless
{
    /// <summary>The wireless network an adapter is on.</summary>
    public sealed class WlanAdapterInfo
    {
        public WlanAdapterInfo(string name, bool isSecure)
        {
            Name = name;
            IsSafeNetwork = isSecure;
        }

        /// <summary>The network's profile name.</summary>
        public string Name { get; }

        /// <summary>Whether the network is secured.</summary>
        public bool IsSafeNetwork { get; }
    }
}
