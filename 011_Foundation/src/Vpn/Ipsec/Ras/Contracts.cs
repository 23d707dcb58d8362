using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Vpn.Ipsec.Ras.Internal;

namespace Foundation.Vpn.Ipsec.Ras
{
    /// <summary>The Remote Access wrapper: phonebook, dialer, active connections and their watchers.</summary>
    public interface IRasFactory
    {
        IEntryCatalog CreateEntryCatalog();

        IDialer CreateDialer();

        IConnectionCatalog CreateConnectionCatalog();

        IConnectionWatcher CreateConnectionWatcher();
    }

    /// <summary>The phonebook. Failures throw RasException.</summary>
    public interface IEntryCatalog
    {
        /// <summary>Adds (or replaces) a VPN entry on the first device whose name contains <paramref name="device"/>.</summary>
        IEntry AddVpnEntry([NotNull] string name, [NotNull] string device, [NotNull] string serverDomain);

        bool TryGetEntry([NotNull] string name, out IEntry entry);

        void RemoveEntry([NotNull] string name);
    }

    public interface IEntry
    {
        string ProfileName { get; }

        Guid Id { get; }
    }

    /// <summary>Dials one entry at a time; the outcome arrives as DialCompleted.</summary>
    public interface IDialer : IDisposable
    {
        /// <summary>Starts the dial and returns its handle at once; RasException if it cannot start.</summary>
        ConnectionHandle StartDial([NotNull] IEntry entry, [NotNull] NetworkCredential credential);

        /// <summary>Hangs up a dial in progress, which then completes as cancelled.</summary>
        void CancelDial();

        event EventHandler<DialCompletedEventArgs> DialCompleted;

        event EventHandler<ErrorEventArgs> Error;

        event EventHandler<ValueEventArgs<RasDialState>> StateChanged;
    }

    public sealed class DialCompletedEventArgs : EventArgs
    {
        public DialCompletedEventArgs(ConnectionHandle handle, Exception error, bool cancelled, bool timedOut, bool connected)
        {
            Handle = handle;
            Error = error;
            Cancelled = cancelled;
            TimedOut = timedOut;
            Connected = connected;
        }

        public ConnectionHandle Handle { get; }

        /// <summary>Why the dial failed (a RasException); null if it connected or was cancelled.</summary>
        public Exception Error { get; }

        public bool Cancelled { get; }

        /// <summary>The server did not answer in time (Error holds the RAS error).</summary>
        public bool TimedOut { get; }

        public bool Connected { get; }
    }

    /// <summary>The handle of a dial and of the connection it made.</summary>
    public readonly struct ConnectionHandle : IEquatable<ConnectionHandle>
    {
        public ConnectionHandle(IntPtr value)
        {
            Value = value;
        }

        public IntPtr Value { get; }

        public bool Equals(ConnectionHandle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ConnectionHandle other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ConnectionHandle left, ConnectionHandle right) => left.Equals(right);
        public static bool operator !=(ConnectionHandle left, ConnectionHandle right) => !left.Equals(right);
        public override string ToString() => "0x" + Value.ToString("x");
    }

    public interface IConnectionCatalog
    {
        IEnumerable<IConnection> EnumerateActiveConnections();
    }

    public interface IConnection
    {
        ConnectionHandle Handle { get; }

        /// <summary>The phonebook entry's id, also the Id of the connection's network interface.</summary>
        Guid EntryId { get; }

        Guid CorrelationId { get; }

        /// <summary>The server's address; RasException once the connection is gone.</summary>
        IPAddress RemoteEndPoint { get; }

        /// <summary>This machine's address the tunnel runs from; RasException once the connection is gone.</summary>
        IPAddress LocalEndPoint { get; }

        /// <summary>Hangs up and completes when the connection is gone.</summary>
        Task HangUp();

        /// <summary>RasException once the connection is gone.</summary>
        ConnectionStatistics GetConnectionStatistics();
    }

    public readonly struct ConnectionStatistics
    {
        public ConnectionStatistics(long bytesReceived, long bytesTransmitted)
        {
            BytesReceived = bytesReceived;
            BytesTransmitted = bytesTransmitted;
        }

        public long BytesReceived { get; }

        public long BytesTransmitted { get; }
    }

    /// <summary>Reports once when the watched connection ends; a connection already gone is reported at Watch.</summary>
    public interface IConnectionWatcher : IDisposable
    {
        void Watch(ConnectionHandle handle);

        event EventHandler Disconnected;

        event EventHandler<ErrorEventArgs> Error;
    }

    /// <summary>A Remote Access error, by its Windows error code.</summary>
    [Serializable]
    public class RasException : Exception
    {
        public RasException(int errorCode) : base(RasApi.GetErrorString(errorCode))
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    /// <summary>The states a dial passes through (RASCONNSTATE).</summary>
    public enum RasDialState
    {
        OpenPort = 0,
        PortOpened = 1,
        ConnectDevice = 2,
        DeviceConnected = 3,
        AllDevicesConnected = 4,
        Authenticate = 5,
        Authenticated = 14,
        Connected = 0x2000,
        Disconnected = 0x2001
    }

    public static class RasServiceConfiguration
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Starts the Windows service unless it runs, and waits for it to run. InvalidOperationException
        /// (inner Win32Exception) if it is not installed, TimeoutException if it does not start in 30 s.
        /// </summary>
        public static void EnsureServiceStarted([NotNull] string serviceName)
        {
            Check.NotEmpty(serviceName, nameof(serviceName));
            try
            {
                if (ServiceControlManager.QueryStatus(serviceName) == ServiceState.Running)
                {
                    return;
                }

                ServiceControlManager.Start(serviceName);
                var deadline = DateTime.UtcNow + StartTimeout;
                while (ServiceControlManager.QueryStatus(serviceName) != ServiceState.Running)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException($"The service {serviceName} did not start.");
                    }

                    Thread.Sleep(100);
                }
            }
            catch (Win32Exception e)
            {
                throw new InvalidOperationException($"Cannot start the service {serviceName}.", e);
            }
        }
    }
}
