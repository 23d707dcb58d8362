/*
 * Keeps process-wide caches of the two shared transport layers: one NotificationTcpChannel per IP
 * endpoint and one NotificationJsonChannel per TCP channel object. The public GetOrCreate hands
 * out TCP channels; the internal one gives NotificationChannel<TMessage> the JSON channel it
 * observes. Each Release only removes its cache entry without disposing anything, so the next
 * GetOrCreate for that key creates a fresh instance.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using Foundation.Annotations;
using NLog;

namespace Foundation.NotificationChannel {
  /// <summary>
  /// Provides access to <see cref="NotificationChannel"/> for a particular service.
  /// </summary>
  public static class NotificationChannelFactory {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// IPEndPoint compares by address and port, so two separately built endpoints for the same
    /// address and port share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<IPEndPoint, Lazy<NotificationTcpChannel>> TcpChannels = new ConcurrentDictionary<IPEndPoint, Lazy<NotificationTcpChannel>>();
    private static readonly ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationJsonChannel>> JsonChannels = new ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationJsonChannel>>();

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1"), DebuggerStepThrough]
    public static INotificationTcpChannel GetOrCreate(IPEndPoint endPoint, TimeSpan keepAliveTimeout) {
      Check.NotNull(endPoint, nameof(endPoint));

      // keepAliveTimeout matters only when the entry is created; a later call for the same
      // endpoint with a different timeout gets the existing channel unchanged.
      return TcpChannels.GetOrAdd(endPoint, x => {
        Logger.Trace(CultureInfo.InvariantCulture, "Try create {0} for endpoint:{1}", nameof(NotificationTcpChannel), x);

        // The Lazy wrapper means concurrent GetOrAdd calls construct one channel per key, even if
        // this add delegate runs twice.
        return new Lazy<NotificationTcpChannel>(() => new NotificationTcpChannel(x, keepAliveTimeout));
      }).Value;
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    internal static NotificationJsonChannel GetOrCreate(INotificationTcpChannel channel) {
      Check.NotNull(channel, nameof(channel));

      return JsonChannels.GetOrAdd(channel, ValueFactory).Value;
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    internal static void Release(INotificationTcpChannel channel) {
      Check.NotNull(channel, nameof(channel));

      TcpChannels.TryRemove(channel.EndPoint, out _);
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    internal static void Release(NotificationJsonChannel channel) {
      Check.NotNull(channel, nameof(channel));

      JsonChannels.TryRemove(channel.UnderlyingChannel, out _);
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    private static Lazy<NotificationJsonChannel> ValueFactory(INotificationTcpChannel channel) {
      Logger.Trace(CultureInfo.InvariantCulture, "Try create {0} for channel:{1}", nameof(NotificationJsonChannel), channel.EndPoint);

      return new Lazy<NotificationJsonChannel>(() => new NotificationJsonChannel(channel));
    }
  }
}
