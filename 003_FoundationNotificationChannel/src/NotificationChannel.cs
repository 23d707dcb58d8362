/*
 * Turns a shared stream of JSON objects into typed messages of one MessageBase subtype and
 * republishes them to observers. The static constructor fixes, per closed TMessage, the numeric
 * type to match and the converter to use. Subscribe attaches to the JSON channel that
 * NotificationChannelFactory keeps for the TCP channel when no attachment exists, and Unsubscribe
 * detaches once no observers remain, both under _observersSync. Incoming objects flow from OnNext
 * through TryReadMessage to OnMessageReceived. Dispose calls ForceUnsubscribeAll, detaches, and
 * removes itself from NotificationChannelFactory<TMessage>.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime;
using System.Threading;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Extensions;
using Foundation.Common.Reflection;
using Foundation.Common.Serialization;
using NLog;
using Newtonsoft.Json.Linq;

namespace Foundation.NotificationChannel {
  public sealed class NotificationChannel<TMessage> : ObservableBase<TMessage>, IDisposable
    where TMessage : MessageBase {
    private const string MessageTypeField = "message_type";
    private const string MessageField = "message";
    /// <summary>
    /// Read once from a default TMessage instance; OnNext forwards only objects whose message_type
    /// equals it.
    /// </summary>
    private static readonly int MessageType;
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private static readonly Func<JToken, TMessage> MessageConverter;

    /// <summary>
    /// Set while attached to the JSON channel and cleared on detach. It is swapped with
    /// Interlocked.Exchange, so whichever of Dispose or Unsubscribe gets the old value is the only
    /// one that disposes it.
    /// </summary>
    private UnderlyingObserver<JObject> _jsonChannelObserver;
    private bool _disposed;
    /// <summary>
    /// Held while a subscriber is added or removed together with the attachment to the JSON stream,
    /// so the last one leaving never detaches the stream a new one was just added on.
    /// </summary>
    private readonly object _observersSync = new object();

    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations"), DebuggerStepThrough]
    static NotificationChannel() {
      // Runs once per closed TMessage. If TypeServices.CreateFactory or the instance throws here,
      // every later use of NotificationChannel<TMessage> fails with TypeInitializationException.
      var @default = TypeServices.CreateFactory<TMessage>(typeof(TMessage)).Invoke();
      MessageType = @default.MessageType;

      MessageConverter = @default.GetMessageConverter<TMessage>();
      if (MessageConverter != null) {
        return;
      }

      Logger.Trace(CultureInfo.InvariantCulture, "{0} for type {1} not found. Use default.", nameof(MessageConverter), typeof(TMessage).Name);
      // MessageBase.GetMessageConverter returns null for a matching type, so message types that do
      // not override it land here.
      MessageConverter = ConvertMessage;
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    public NotificationChannel(INotificationTcpChannel notificationChannel) {
      UnderlyingChannel = Check.NotNull(notificationChannel, nameof(notificationChannel));
    }

    internal INotificationTcpChannel UnderlyingChannel { get; }

    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    private static TMessage ConvertMessage(JToken json) {
      Check.NotNull(json, nameof(json));

      return json.ToString(Newtonsoft.Json.Formatting.None).FromJson<TMessage>();
    }

    private static bool TryReadMessage(JObject value, out TMessage message) {
      try {
        // On a JObject, a missing "message" property gives null here. Any exception from logging
        // or conversion then lands in the catch below, which logs it and returns false, so the
        // object is dropped rather than thrown into the JSON stream.
        var messageToken = value[MessageField];

        if (Logger.IsTraceEnabled) {
          Logger.Trace(CultureInfo.InvariantCulture, "{0} received:{1}", typeof(TMessage).Name, messageToken.ToString(Newtonsoft.Json.Formatting.None));
        }

        message = MessageConverter(messageToken);
        return true;
      }
      catch (Exception e) {
        Logger.Error(e, CultureInfo.InvariantCulture, "Failed to convert json to {0}.", typeof(TMessage).Name);
      }

      message = default(TMessage);
      return false;
    }

    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    public override IDisposable Subscribe(IObserver<TMessage> observer) {
      ThrowIfDisposed();

      lock (_observersSync) {
        // Attaches to the JSON channel when the first subscriber arrives; under the lock one caller
        // at a time gets here, so there is one attachment.
        if (Interlocked.CompareExchange(ref _jsonChannelObserver, null, null) == null) {
          // The JSON channel is shared per TCP channel through NotificationChannelFactory, and
          // this instance's OnNext, OnError and OnCompleted become its callbacks.
          var jsonChannelObserver = new UnderlyingObserver<JObject>(NotificationChannelFactory.GetOrCreate(UnderlyingChannel), OnNext, OnError, OnCompleted);
          // The second compare-exchange installs the new observer only if the field is still null;
          // otherwise the new observer is disposed unused.
          if (Interlocked.CompareExchange(ref _jsonChannelObserver, jsonChannelObserver, null) != null) {
            jsonChannelObserver.Dispose();
          }
        }

        return base.Subscribe(observer);
      }
    }

    public void Dispose() {
      if (_disposed) {
        return;
      }
      _disposed = true;

      ForceUnsubscribeAll();

      Interlocked.Exchange(ref _jsonChannelObserver, null)?.Dispose();

      // Removing the cache entry makes NotificationChannelFactory<TMessage>.GetOrCreate build a
      // new channel instead of returning this disposed one.
      NotificationChannelFactory<TMessage>.Release(this);
    }

    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "1")]
    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    protected override void Unsubscribe(IObserver<TMessage> observer) {
      lock (_observersSync) {
        base.Unsubscribe(observer);

        if (Observers.IsEmpty) {
          Interlocked.Exchange(ref _jsonChannelObserver, null)?.Dispose();
        }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "1")]
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0"), DebuggerStepThrough]
    private void OnNext(JObject value) {
      Check.NotNull(value, nameof(value));

      JToken messageType;
      // Objects without message_type are ignored silently.
      if (!value.TryGetValue(MessageTypeField, out messageType)) {
        return;
      }

      // Example: with MessageType 7, {"message_type":7,"message":{…}} is converted and delivered,
      // while {"message_type":8,…} is skipped before any conversion.
      if (messageType.Value<int>() == MessageType && TryReadMessage(value, out var message)) {
        OnMessageReceived(message);
      }
    }

    private void OnError(Exception error) {
      Logger.Error(CultureInfo.InvariantCulture, error);
    }

    private void OnCompleted() {
      Logger.Trace(CultureInfo.InvariantCulture, "OnCompleted");
    }

    private void ThrowIfDisposed() {
      if (_disposed) {
        throw new ObjectDisposedException(GetType().FullName);
      }
    }
  }
}
