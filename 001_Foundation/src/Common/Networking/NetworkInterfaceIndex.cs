namespace Foundation.Common.Networking
{
    /// <summary>
    /// The index the IP stack gives a network interface (Windows NET_IFINDEX, Linux ifindex).
    /// Any other value is a plain cast of the index.
    /// </summary>
    public enum NetworkInterfaceIndex
    {
        /// <summary>No interface (NET_IFINDEX_UNSPECIFIED).</summary>
        Unknown = 0,

        /// <summary>The software loopback interface, index 1 on Windows and on Linux.</summary>
        Loopback = 1
    }
}
