using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Foundation.Annotations;

namespace Foundation.Firewall.Rules
{
    [Flags]
    public enum FilteringFlags
    {
        None = 0,

        /// <summary>Traffic of the flow is blocked when the engine cannot bind it as a binding rule asks.</summary>
        RejectOnBindingFailure = 1
    }

    public enum FilteringRuleDirection
    {
        Both,
        Inbound,
        Outbound
    }

    /// <summary>
    /// A flow the firewall permits and inspects. A condition left unset matches anything:
    /// a null address or process, port 0, no remote ports, Unspecified family or protocol, Both
    /// directions (IPAddress.Any and IPv6Any also count as unset).
    /// </summary>
    public sealed class FilteringRule
    {
        internal FilteringRule(FilteringRuleBuilder builder)
        {
            Name = builder.Name;
            ProcessName = builder.ProcessName;
            Protocol = builder.Protocol;
            AddressFamily = builder.AddressFamily;
            LocalIPAddress = builder.LocalIPAddress;
            LocalPort = builder.LocalPort;
            RemoteIPAddress = builder.RemoteIPAddress;
            RemotePorts = builder.RemotePorts.ToArray();
            Direction = builder.Direction;
            FilteringFlags = builder.FilteringFlags;
        }

        public string Name { get; }
        public string ProcessName { get; }
        public ProtocolType Protocol { get; }
        public AddressFamily AddressFamily { get; }
        public IPAddress LocalIPAddress { get; }
        public int LocalPort { get; }
        public IPAddress RemoteIPAddress { get; }
        public IReadOnlyCollection<int> RemotePorts { get; }
        public FilteringRuleDirection Direction { get; }
        public FilteringFlags FilteringFlags { get; }

        public override string ToString() => Name;
    }

    public sealed class FilteringRuleBuilder
    {
        private readonly List<int> _remotePorts = new List<int>();

        internal FilteringRuleBuilder([NotNull] string name)
        {
            Name = Check.NotNull(name, nameof(name));
        }

        internal string Name { get; }
        internal string ProcessName { get; private set; }
        internal ProtocolType Protocol { get; private set; } = ProtocolType.Unspecified;
        internal AddressFamily AddressFamily { get; private set; } = AddressFamily.Unspecified;
        internal IPAddress LocalIPAddress { get; private set; }
        internal int LocalPort { get; private set; }
        internal IPAddress RemoteIPAddress { get; private set; }
        internal IReadOnlyList<int> RemotePorts => _remotePorts;
        internal FilteringRuleDirection Direction { get; private set; }
        internal FilteringFlags FilteringFlags { get; private set; }

        /// <summary>The process by file name or full image path.</summary>
        public FilteringRuleBuilder WithProcessName([NotNull] string processName)
        {
            ProcessName = Check.NotNull(processName, nameof(processName));
            return this;
        }

        public FilteringRuleBuilder WithProtocol(ProtocolType protocol)
        {
            Protocol = protocol;
            return this;
        }

        public FilteringRuleBuilder WithAddressFamily(AddressFamily addressFamily)
        {
            AddressFamily = addressFamily;
            return this;
        }

        public FilteringRuleBuilder WithLocalIPAddress([NotNull] IPAddress address)
        {
            LocalIPAddress = Check.NotNull(address, nameof(address));
            return this;
        }

        public FilteringRuleBuilder WithLocalPort(int port)
        {
            LocalPort = CheckPort(port);
            return this;
        }

        public FilteringRuleBuilder WithRemoteIPAddress([NotNull] IPAddress address)
        {
            RemoteIPAddress = Check.NotNull(address, nameof(address));
            return this;
        }

        /// <summary>Port 0 leaves the remote port unset.</summary>
        public FilteringRuleBuilder WithRemotePort(int port)
        {
            _remotePorts.Clear();
            if (CheckPort(port) != 0)
            {
                _remotePorts.Add(port);
            }

            return this;
        }

        public FilteringRuleBuilder WithRemotePorts(params int[] ports)
        {
            _remotePorts.Clear();
            _remotePorts.AddRange(Check.NotNull(ports, nameof(ports)).Select(CheckPort).Where(x => x != 0));
            return this;
        }

        public FilteringRuleBuilder WithDirection(FilteringRuleDirection direction)
        {
            Direction = direction;
            return this;
        }

        public FilteringRuleBuilder WithFilteringFlags(FilteringFlags flags)
        {
            FilteringFlags = flags;
            return this;
        }

        public FilteringRule Build() => new FilteringRule(this);

        internal static int CheckPort(int port) =>
            port < 0 || port > 65535 ? throw new ArgumentOutOfRangeException(nameof(port), port, "Not a port number.") : port;
    }

    /// <summary>Rebinds the sockets of a process of the address family to a new local address.</summary>
    public sealed class BindingRule
    {
        internal BindingRule(BindingRuleBuilder builder)
        {
            ProcessName = builder.ProcessName;
            AddressFamily = builder.AddressFamily;
            NewLocalIPAddress = builder.NewLocalIPAddress;
            FilteringFlags = builder.FilteringFlags;
        }

        public string ProcessName { get; }
        public AddressFamily AddressFamily { get; }
        public IPAddress NewLocalIPAddress { get; }
        public FilteringFlags FilteringFlags { get; }

        public override string ToString() => $"Bind {ProcessName} {AddressFamily} to {NewLocalIPAddress}";
    }

    public sealed class BindingRuleBuilder
    {
        internal BindingRuleBuilder()
        {
        }

        internal string ProcessName { get; private set; }
        internal AddressFamily AddressFamily { get; private set; } = AddressFamily.Unspecified;
        internal IPAddress NewLocalIPAddress { get; private set; }
        internal FilteringFlags FilteringFlags { get; private set; }

        public BindingRuleBuilder WithProcessName([NotNull] string processName)
        {
            ProcessName = Check.NotNull(processName, nameof(processName));
            return this;
        }

        public BindingRuleBuilder WithAddressFamily(AddressFamily addressFamily)
        {
            AddressFamily = addressFamily;
            return this;
        }

        public BindingRuleBuilder WithNewLocalIPAddress([NotNull] IPAddress address)
        {
            NewLocalIPAddress = Check.NotNull(address, nameof(address));
            return this;
        }

        public BindingRuleBuilder WithFilteringFlags(FilteringFlags flags)
        {
            FilteringFlags = flags;
            return this;
        }

        /// <summary>InvalidOperationException without a process or a new address.</summary>
        public BindingRule Build()
        {
            if (ProcessName == null || NewLocalIPAddress == null)
            {
                throw new InvalidOperationException("A binding rule needs a process name and a new local address.");
            }

            return new BindingRule(this);
        }
    }
}
