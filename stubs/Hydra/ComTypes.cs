// Stand-in for the interop assembly of the Hydra helper's COM type library (afvpn.tlb, as tlbimp
// makes it): the helper's ITunnelManager, the ITunnelController callback part 010's AFVpn
// implements, and their enums and records. The assembly's Guid is the type library's, which AFVpn
// reads. The helper (hydra.exe) serves ITunnelManager; none runs here.
using System;
using System.Runtime.InteropServices;

[assembly: Guid("5d2b7e0a-8c1f-4a6e-9a53-3f0e4c1b7d21")]

namespace Foundation.ExtProc.Hydra.ComTypes
{
    public enum TunnelState
    {
        Idle = 0,
        Connecting = 1,
        Connected = 2
    }

    public enum TunnelError
    {
        OE_ERR_CREDENTIAL_INVALID = 1,
        OE_ERR_CREDENTIAL_EXPIRED = 2,
        OE_ERR_CONTENT_ACCESS_DENIED = 3,
        OE_ERR_FIREWAL_ACL_CONFLICT = 4
    }

    /// <summary>The kind of network device the tunnel is to use.</summary>
    public enum NetworkDevice
    {
        Tap = 0
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NETWORK_DEVICE_INFO
    {
        public NetworkDevice NetDeviceType;
        public uint PrimaryAdapterIndex;

        /// <summary>0xFFFFFFFF for none.</summary>
        public uint VirtualAdapterIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IP_ADDR_INFO
    {
        /// <summary>A string, or an Int32/UInt32 in host order (0x0A000001 is 10.0.0.1).</summary>
        [MarshalAs(UnmanagedType.Struct)] public object Address;
        public int State;
        public int ErrorDetail;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IP_ADDR_LIST
    {
        [MarshalAs(UnmanagedType.BStr)] public string HostName;
        public int DomainError;
        [MarshalAs(UnmanagedType.SafeArray)] public IP_ADDR_INFO[] Addresses;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CONNECTION_INFO
    {
        [MarshalAs(UnmanagedType.SafeArray)] public IP_ADDR_LIST[] Connected;
        [MarshalAs(UnmanagedType.SafeArray)] public IP_ADDR_LIST[] Failed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRAFFIC_COUNTERS
    {
        public uint RxHi;
        public uint RxLo;
        public uint TxHi;
        public uint TxLo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SOCKET_INFO
    {
        /// <summary>A raw sockaddr (sockaddr_in or sockaddr_in6).</summary>
        [MarshalAs(UnmanagedType.SafeArray)] public byte[] SockAddr;
        public byte Protocol;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROTECTED_SOCKET_INFO
    {
        /// <summary>A WSAPROTOCOL_INFO for the client's process, from WSADuplicateSocket.</summary>
        [MarshalAs(UnmanagedType.SafeArray)] public byte[] ProtocolInfo;

        /// <summary>The helper's own handle of the socket.</summary>
        public uint Handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VERSION_INFO
    {
        [MarshalAs(UnmanagedType.SafeArray)] public ushort[] ProductVersion;
    }

    /// <summary>The callbacks the helper makes to its client.</summary>
    [ComVisible(true), Guid("a1f0c3d2-6b4e-4f7a-8e21-0c9d5b3a7e14"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITunnelController
    {
        void NotifyState(TunnelState state);

        void NotifyError(TunnelError error);

        void NotifyFin();

        void NotifyExit(int exitCode);

        void AuditSocketCreate([MarshalAs(UnmanagedType.SafeArray)] byte[] sockAddr, byte protocol);

        void AuditSocketClose([MarshalAs(UnmanagedType.SafeArray)] byte[] sockAddr, byte protocol);

        void AuditTraffic(TRAFFIC_COUNTERS counters);
    }

    /// <summary>The helper's tunnel, registered in the running object table as "hydra:&lt;pid&gt;".</summary>
    [ComVisible(true), Guid("7c3e9b51-2d8a-4c60-b1f4-9e6a2d0f8c35"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITunnelManager
    {
        void AssignController(ITunnelController controller);

        void AssignConfiguration([MarshalAs(UnmanagedType.BStr)] string configuration);

        void AssignInterfaceConfiguration([MarshalAs(UnmanagedType.BStr)] string localAddress, [MarshalAs(UnmanagedType.BStr)] string remoteAddress, [MarshalAs(UnmanagedType.BStr)] string mask);

        void AssignDnsAddress([MarshalAs(UnmanagedType.BStr)] string address);

        [return: MarshalAs(UnmanagedType.BStr)]
        string DebugGetConfiguration();

        void AssignPemCertificate([MarshalAs(UnmanagedType.BStr)] string certificate);

        void AssignIsolatedStoragePath([MarshalAs(UnmanagedType.BStr)] string path);

        NETWORK_DEVICE_INFO InitNetworkDevice(NetworkDevice networkDevice, [MarshalAs(UnmanagedType.SafeArray)] string[] supportedAdapters);

        void EnableIPLeakPrevention(bool enable);

        void EnableAuditOutstandingSockets(bool enable);

        void EnableAuditTraffic(bool enable);

        void EnableDhcp(bool enable);

        void Start();

        CONNECTION_INFO QueryConnectionInfo();

        TRAFFIC_COUNTERS QueryTrafficCounters();

        [return: MarshalAs(UnmanagedType.SafeArray)]
        SOCKET_INFO[] QueryOutstandingSockets();

        Guid QuerySessionId();

        PROTECTED_SOCKET_INFO CreateProtectedSocket(int clientProcessId);

        void ReleaseProtectedSocket(uint handle);

        void Quit(int exitCode);

        VERSION_INFO GetVersionInfo();
    }
}
