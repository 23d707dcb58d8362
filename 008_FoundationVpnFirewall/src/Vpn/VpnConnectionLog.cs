using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Vpn;

namespace Foundation.Vpn
{
    /// <summary>The log of one connection attempt, as the protocol fills it.</summary>
    public sealed class VpnConnectionLog : IVpnConnectionLogConsumer
    {
        private readonly List<VpnConnectionLogEntry> _entries = new List<VpnConnectionLogEntry>();
        private readonly TaskCompletionSource<IReadOnlyList<VpnConnectionLogEntry>> _completed =
            new TaskCompletionSource<IReadOnlyList<VpnConnectionLogEntry>>(TaskCreationOptions.RunContinuationsAsynchronously);

        public VpnConnectionLog(string protocol, VpnLocation location)
        {
            Protocol = protocol;
            Location = location;
        }

        public string Protocol { get; }

        public VpnLocation Location { get; }

        public IReadOnlyList<VpnConnectionLogEntry> Entries
        {
            get
            {
                lock (_entries)
                {
                    return _entries.ToArray();
                }
            }
        }

        public bool IsComplete => _completed.Task.IsCompleted;

        /// <summary>Completes with the entries when the protocol completes the log.</summary>
        public Task<IReadOnlyList<VpnConnectionLogEntry>> Completed => _completed.Task;

        public void AddEntry(VpnConnectionLogEntry entry)
        {
            Check.NotNull(entry, nameof(entry));
            lock (_entries)
            {
                _entries.Add(entry);
            }
        }

        public void Complete() => _completed.TrySetResult(Entries);
    }
}
