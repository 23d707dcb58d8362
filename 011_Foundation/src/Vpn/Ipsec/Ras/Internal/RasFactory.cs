using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;

namespace Foundation.Vpn.Ipsec.Ras.Internal
{
    /// <summary>The Remote Access wrapper over the OS calls (RasApi).</summary>
    internal sealed class RasFactory : IRasFactory
    {
        public IEntryCatalog CreateEntryCatalog() => new EntryCatalog();

        public IDialer CreateDialer() => new RasDialer();

        public IConnectionCatalog CreateConnectionCatalog() => new ConnectionCatalog();

        public IConnectionWatcher CreateConnectionWatcher() => new ConnectionWatcher();

        internal static void ThrowOnError(int error)
        {
            if (error != RasApi.Success)
            {
                throw new RasException(error);
            }
        }
    }

    internal sealed class Entry : IEntry
    {
        public Entry(RasEntryProperties properties)
        {
            ProfileName = properties.Name;
            Id = properties.Id;
        }

        public string ProfileName { get; }
        public Guid Id { get; }
    }

    internal sealed class EntryCatalog : IEntryCatalog
    {
        public IEntry AddVpnEntry(string name, string device, string serverDomain)
        {
            Check.NotNull(name, nameof(name));
            Check.NotNull(device, nameof(device));
            Check.NotNull(serverDomain, nameof(serverDomain));

            var deviceName = RasApi.EnumDevices().FirstOrDefault(x => x.IndexOf(device, StringComparison.OrdinalIgnoreCase) >= 0) ??
                             throw new RasException(RasApi.ErrorDeviceDoesNotExist);
            RasFactory.ThrowOnError(RasApi.ValidateEntryName(name));
            RasFactory.ThrowOnError(RasApi.SetEntryProperties(name, deviceName, serverDomain, out var id));
            return new Entry(new RasEntryProperties {Name = name, DeviceName = deviceName, Server = serverDomain, Id = id});
        }

        public bool TryGetEntry(string name, out IEntry entry)
        {
            var error = RasApi.GetEntryProperties(Check.NotNull(name, nameof(name)), out var properties);
            entry = error == RasApi.Success ? new Entry(properties) : null;
            if (error == RasApi.ErrorCannotFindPhonebookEntry)
            {
                return false;
            }

            RasFactory.ThrowOnError(error);
            return true;
        }

        public void RemoveEntry(string name) => RasFactory.ThrowOnError(RasApi.DeleteEntry(Check.NotNull(name, nameof(name))));
    }

    /// <summary>One dial at a time; DialCompleted is raised once per dial, on the dial's thread.</summary>
    internal sealed class RasDialer : IDialer
    {
        private readonly object _sync = new object();
        private IntPtr _dialing;

        public event EventHandler<DialCompletedEventArgs> DialCompleted;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ValueEventArgs<RasDialState>> StateChanged;

        public ConnectionHandle StartDial(IEntry entry, NetworkCredential credential)
        {
            Check.NotNull(entry, nameof(entry));
            Check.NotNull(credential, nameof(credential));

            lock (_sync)
            {
                if (_dialing != IntPtr.Zero)
                {
                    throw new InvalidOperationException("A dial is in progress.");
                }

                RasFactory.ThrowOnError(RasApi.Dial(entry.ProfileName, credential.UserName, credential.Password, HandleDialCallback, out var handle));
                _dialing = handle;
                return new ConnectionHandle(handle);
            }
        }

        public void CancelDial()
        {
            IntPtr handle;
            lock (_sync)
            {
                handle = _dialing;
                _dialing = IntPtr.Zero;
            }

            if (handle != IntPtr.Zero)
            {
                RasApi.HangUp(handle);
                DialCompleted?.Invoke(this, new DialCompletedEventArgs(new ConnectionHandle(handle), null, true, false, false));
            }
        }

        public void Dispose() => CancelDial();

        private void HandleDialCallback(IntPtr handle, RasConnState state, int error)
        {
            lock (_sync)
            {
                if (_dialing != handle)
                {
                    return; // cancelled
                }

                if (error != RasApi.Success || state == RasConnState.Connected)
                {
                    _dialing = IntPtr.Zero;
                }
            }

            StateChanged?.Invoke(this, new ValueEventArgs<RasDialState>((RasDialState) state));
            if (error != RasApi.Success)
            {
                var exception = new RasException(error);
                Error?.Invoke(this, new ErrorEventArgs(exception));
                DialCompleted?.Invoke(this, new DialCompletedEventArgs(new ConnectionHandle(handle), exception, false, error == RasApi.ErrorServerNotResponding, false));
            }
            else if (state == RasConnState.Connected)
            {
                DialCompleted?.Invoke(this, new DialCompletedEventArgs(new ConnectionHandle(handle), null, false, false, true));
            }
        }
    }

    internal sealed class ConnectionCatalog : IConnectionCatalog
    {
        public IEnumerable<IConnection> EnumerateActiveConnections() => RasApi.EnumConnections().Select(x => new Connection(x)).ToArray();
    }

    internal sealed class Connection : IConnection
    {
        private static readonly TimeSpan HangUpTimeout = TimeSpan.FromSeconds(10);

        public Connection(RasConnectionEntry entry)
        {
            Handle = new ConnectionHandle(entry.Handle);
            EntryId = entry.EntryId;
            CorrelationId = entry.CorrelationId;
        }

        public ConnectionHandle Handle { get; }
        public Guid EntryId { get; }
        public Guid CorrelationId { get; }

        public IPAddress RemoteEndPoint
        {
            get
            {
                RasFactory.ThrowOnError(RasApi.GetProjectionInfo(Handle.Value, out _, out var remote));
                return remote;
            }
        }

        public IPAddress LocalEndPoint
        {
            get
            {
                RasFactory.ThrowOnError(RasApi.GetProjectionInfo(Handle.Value, out var local, out _));
                return local;
            }
        }

        /// <summary>As Windows asks: RasHangUp, then wait until the connection's status is gone.</summary>
        public async Task HangUp()
        {
            var error = RasApi.HangUp(Handle.Value);
            if (error != RasApi.Success && error != RasApi.ErrorInvalidHandle)
            {
                throw new RasException(error);
            }

            var deadline = DateTime.UtcNow + HangUpTimeout;
            while (RasApi.GetConnectStatus(Handle.Value, out _) != RasApi.ErrorInvalidHandle && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        public ConnectionStatistics GetConnectionStatistics()
        {
            RasFactory.ThrowOnError(RasApi.GetConnectionStatistics(Handle.Value, out var transmitted, out var received));
            return new ConnectionStatistics(received, transmitted);
        }
    }

    internal sealed class ConnectionWatcher : IConnectionWatcher
    {
        private IDisposable _registration;
        private int _reported;

        public event EventHandler Disconnected;
        public event EventHandler<ErrorEventArgs> Error;

        public void Watch(ConnectionHandle handle)
        {
            var error = RasApi.ConnectionNotification(handle.Value, ReportDisconnected, out var registration);
            if (error == RasApi.ErrorInvalidHandle)
            {
                ReportDisconnected(); // already gone
                return;
            }

            if (error != RasApi.Success)
            {
                Error?.Invoke(this, new ErrorEventArgs(new RasException(error)));
                return;
            }

            Interlocked.Exchange(ref _registration, registration)?.Dispose();
        }

        public void Dispose() => Interlocked.Exchange(ref _registration, null)?.Dispose();

        private void ReportDisconnected()
        {
            if (Interlocked.Exchange(ref _reported, 1) == 0)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
