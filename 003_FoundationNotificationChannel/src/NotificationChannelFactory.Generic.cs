/*
 * Caches one NotificationChannel<TMessage> per TCP channel object, so all callers for the same
 * connection and message type share one instance. GetOrCreate adds a Lazy wrapper on the first
 * request. Release, called from NotificationChannel.Dispose, removes the entry so the next request
 * builds a new channel.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Foundation.Annotations;
using NLog;

namespace Foundation.NotificationChannel {
  /// <summary>
  /// Provides access to <see cref="NotificationChannel"/> for a particular service.
  /// </summary>
  public static class NotificationChannelFactory<TMessage>
    where TMessage : MessageBase {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private static readonly ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationChannel<TMessage>>> MessageChannels = new ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationChannel<TMessage>>>();

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    public static NotificationChannel<TMessage> GetOrCreate(INotificationTcpChannel notificationChannel) {
      Check.NotNull(notificationChannel, nameof(notificationChannel));

      // Under contention GetOrAdd may run ValueFactory more than once, but only one Lazy is
      // stored, and Lazy's default thread-safe mode constructs its channel a single time.
      return MessageChannels.GetOrAdd(
        notificationChannel,
        ValueFactory).Value;
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    internal static void Release(NotificationChannel<TMessage> channel) {
      MessageChannels.TryRemove(channel.UnderlyingChannel, out _);
    }

    private static Lazy<NotificationChannel<TMessage>> ValueFactory(INotificationTcpChannel notificationChannel) {
      Logger.Trace(CultureInfo.InvariantCulture, "Try create {0} for {1}", nameof(NotificationJsonChannel), nameof(notificationChannel));

      return new Lazy<NotificationChannel<TMessage>>(() => new NotificationChannel<TMessage>(notificationChannel));
    }
  }
}
