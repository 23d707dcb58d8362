/*
 * Base for the typed notification services. It watches the IsTrafficDiverted value and, through
 * SetConnected, starts receiving on a thread-pool task when the value turns true and stops
 * synchronously when it turns false. It owns the TCP channel reference, which is replaced and
 * disposed through the NotificationTcpChannel setter. It also owns the per-type subscription map,
 * which StartReceiving in the derived class fills and StopReceiving empties. _connectionSync
 * orders channel creation, subscribing and stopping between those two sides.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Extensions;
using Foundation.Networking;
using NLog;

namespace Foundation.NotificationChannel {
  internal abstract class NotificationChannelService : IDisposable {
    protected static readonly TimeSpan KeepAliveTimeout = TimeSpan.FromMinutes(5);
    protected const int NotificationPort = 5555;

    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IDisposable _isTrafficDivertedUnsubscriber;
    protected readonly object _connectionSync = new object();
    protected readonly ConcurrentDictionary<string, IDisposable> _subscriptions;
    private INotificationTcpChannel _notificationTcpChannel;
    /// <summary>
    /// Holds the last state passed to SetConnected. It starts false, so an initial false value does
    /// nothing.
    /// </summary>
    private bool _connected;

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    protected NotificationChannelService(IValueProviderCatalog valueProviderCatalog) {
      Check.NotNull(valueProviderCatalog, nameof(valueProviderCatalog));

      HostProvider = valueProviderCatalog.Get<string>("HostProvider");

      IsTrafficDiverted = valueProviderCatalog.Get<Bool>("IsTrafficDiverted");
      IsTrafficDiverted.TryObserveValueChanged(HandleIsTrafficDivertedValueChanged, out _isTrafficDivertedUnsubscriber);

      _subscriptions = new ConcurrentDictionary<string, IDisposable>();
    }

    protected INotificationTcpChannel NotificationTcpChannel {
      [DebuggerStepThrough]
      get { return Interlocked.CompareExchange(ref _notificationTcpChannel, null, null); }

      [DebuggerStepThrough]
      set {
        // Assigning null disposes the current channel. Assigning a different channel disposes the
        // one it replaces, while reassigning the same instance keeps it alive.
        if (value == null) {
          Interlocked.Exchange(ref _notificationTcpChannel, null)?.Dispose();
        }
        else {
          var prevValue = Interlocked.Exchange(ref _notificationTcpChannel, value);
          if (!ReferenceEquals(prevValue, value)) {
            prevValue?.Dispose();
          }
        }
      }
    }

    internal IValueProvider<string> HostProvider { [DebuggerStepThrough]get; }
    internal IValueProvider<Bool> IsTrafficDiverted { [DebuggerStepThrough]get; }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    protected static async Task<IPEndPoint> CreateEndpointAsync(string host, int port) {
      IPAddress ip;
      // Same resolution as CreateEndpoint, but without blocking on DNS.
      if (!IPAddress.TryParse(host, out ip)) {
        ip = (await Dns.GetHostEntryAsync(host)).AddressList.First(x => x.IsIpV4());
      }

      return new IPEndPoint(ip, port);
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    protected static IPEndPoint CreateEndpoint(string host, int port) {
      IPAddress ip;
      // A literal IP address skips DNS. Otherwise the first address IsIpV4 accepts is used, and
      // First throws InvalidOperationException when there is none.
      if (!IPAddress.TryParse(host, out ip)) {
        ip = Dns.GetHostEntry(host).AddressList.First(x => x.IsIpV4());
      }

      return new IPEndPoint(ip, port);
    }

    [DebuggerStepThrough]
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected abstract void StartReceiving();

    protected void SetConnected([SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool")] bool isTrafficDiverted) {
      // The unlocked check skips the lock for repeated values; the check inside the lock decides
      // when two changes race.
      if (_connected == isTrafficDiverted) {
        return;
      }

      lock (_connectionSync) {
        if (_connected == isTrafficDiverted) {
          return;
        }

        _connected = isTrafficDiverted;

        if (isTrafficDiverted) {
          // Starting runs on the thread pool, so the value-change callback does not wait on DNS or
          // connecting. Failures are only logged here.
          Task.Run(() => {
            try {
              StartReceiving();
            }
            catch (Exception e) {
              Logger.Error(e, "Failed to start receiving.");
            }
          });
        }
        else {
          StopReceiving();
        }
      }
    }

    protected void StopReceiving() {
      // ToArray takes a snapshot, so entries can be removed while iterating. The TCP channel is
      // only stopped, not disposed, so the next start reuses it.
      foreach (var (key, value) in _subscriptions.ToArray()) {
        value?.Dispose();
        _subscriptions.TryRemove(key, out _);
      }

      lock (_connectionSync) {
        NotificationTcpChannel?.StopReceiving();
      }
    }

    protected void Dispose(bool disposing) {
      if (disposing) {
        _isTrafficDivertedUnsubscriber?.Dispose();

        Interlocked.Exchange(ref _notificationTcpChannel, null)?.Dispose();
      }
    }

    private void HandleIsTrafficDivertedValueChanged(object sender, ValueEventArgs<Bool> e) {
      var isTrafficDiverted = (bool)e.Value;
      SetConnected(isTrafficDiverted);
    }
  }
}
