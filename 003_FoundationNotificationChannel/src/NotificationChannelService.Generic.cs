/*
 * Typed notification service for one message type. When traffic diversion turns on, the base class
 * calls StartReceiving, which hooks this instance as an observer of the shared
 * NotificationChannel<TMessage> and starts the TCP channel. Each converted message is then raised
 * as NotificationReceived.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Common.Diagnostics;
using Foundation.Common.Reflection;
using Foundation.Common.Serialization;
using NLog;

namespace Foundation.NotificationChannel {
  internal sealed class NotificationChannelService<TMessage> : NotificationChannelService, INotificationChannelService<TMessage>, IObserverInternal<TMessage>
    where TMessage : MessageBase {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    public NotificationChannelService(IValueProviderCatalog valueProviderCatalog)
      : base(valueProviderCatalog) {
    }

    public event ValueEventHandler<TMessage> NotificationReceived;

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"), SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    protected override void StartReceiving() {
      NotificationChannel<TMessage> notificationChannel = null;
      try {
        lock (_connectionSync) {
          var notificationTcpChannel = NotificationTcpChannel;
          if (notificationTcpChannel == null) {
            // Without a port quirk the port is NotificationPort, for example the HostProvider host
            // with port 5555. A host name rather than an IP literal is resolved through DNS in
            // CreateEndpoint.
            var endPoint = CreateEndpoint(HostProvider.Value, Quirks.Instance["notification-channel"].Get<int?>("port").Value ?? NotificationPort);
            notificationTcpChannel = NotificationTcpChannel = NotificationChannelFactory.GetOrCreate(endPoint, KeepAliveTimeout);
          }
          notificationChannel = NotificationChannelFactory<TMessage>.GetOrCreate(notificationTcpChannel);
          IDisposable subscription = notificationChannel.Subscribe(this);
          // Keeps one subscription per message type name. If an earlier one is stored, for example
          // from a repeated start, it is disposed and replaced by this one.
          var previous = _subscriptions.GetOrAdd(typeof(TMessage).Name, subscription);
          if (!ReferenceEquals(previous, subscription)) {
            previous?.Dispose();
            _subscriptions[typeof(TMessage).Name] = subscription;
          }
          notificationTcpChannel.StartReceiving();
        }
      }
      catch (Exception e) {
        // Disposes the subscriptions of every message type, not only this one. Disposing
        // notificationChannel drops it from its factory cache, and setting NotificationTcpChannel
        // to null disposes the TCP channel through the setter, so a later start reconnects from
        // scratch.
        foreach (var s in _subscriptions) {
          s.Value.Dispose();
        }

        _subscriptions.Clear();

        notificationChannel?.Dispose();

        NotificationTcpChannel = null;
        Logger.Error(e, CultureInfo.InvariantCulture, "Failed to start receiving notifications.");
        // The exception is rethrown; when the call comes from SetConnected, it is logged again
        // there.
        throw;
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"), SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "0")]
    [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate"), DebuggerStepThrough]
    void IObserver<TMessage>.OnNext(TMessage value) {
      Check.NotNull(value, nameof(value));

      if (Logger.IsTraceEnabled) {
        Logger.Trace(CultureInfo.InvariantCulture, "{0} received: {1}", typeof(TMessage).Name, ObjectFormatter.FormatToJson(value));
      }

      NotificationReceived.SafeEmit(this, value);
    }

    void IObserver<TMessage>.OnError(Exception error) {
      Logger.Warn(CultureInfo.InvariantCulture, error);
    }

    void IObserver<TMessage>.OnCompleted() {
      Logger.Trace(CultureInfo.InvariantCulture, nameof(IObserver<TMessage>.OnCompleted));
    }
  }
}
