/*
 * Turns the raw byte payloads of a TCP notification channel into JSON objects for this class's own
 * subscribers. The link to the TCP channel is made when the first subscriber arrives and torn down
 * when the last one leaves. Both steps run under _observersSync, so attaching and detaching never
 * interleave. Each payload is decoded as UTF-8 and parsed, and it is passed on only if it carries
 * a message_type field; anything else is logged and dropped. Dispose drops all subscribers, tears
 * down the link and hands the instance back to NotificationChannelFactory.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Foundation.Annotations;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.NotificationChannel
{
  internal sealed class NotificationJsonChannel : ObservableBase<JObject>, IDisposable
  {
    private const string MessageTypeField = "message_type";
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Link to UnderlyingChannel, built with this class's OnNext, OnError and OnCompleted; null
    /// while no subscriber is attached.
    /// </summary>
    private UnderlyingObserver<byte[]> _notificationChannelObserver;
    private bool _disposed;
    // Held while a subscriber is added or removed together with the attachment to the TCP channel.
    private readonly object _observersSync = new object();

    public NotificationJsonChannel(INotificationTcpChannel notificationChannel)
    {
      UnderlyingChannel = Check.NotNull(notificationChannel, "notificationChannel");
    }

    internal INotificationTcpChannel UnderlyingChannel { get; }

    #region IObservable interface

    public override IDisposable Subscribe(IObserver<JObject> observer)
    {
      ThrowIfDisposed();

      lock (_observersSync)
      {
        // The link is created only on the first subscription; later subscribers share it.
        if (Interlocked.CompareExchange(ref _notificationChannelObserver, null, null) == null)
        {
          var notificationChannelObserver = new UnderlyingObserver<byte[]>(UnderlyingChannel, OnNext, OnError, OnCompleted);

          // If a link was stored in between, the one just built is disposed, so only one stays
          // attached.
          if (Interlocked.CompareExchange(ref _notificationChannelObserver, notificationChannelObserver, null) != null)
          {
            notificationChannelObserver.Dispose();
          }
        }

        return base.Subscribe(observer);
      }
    }

    #endregion

    #region IDisposable members

    /// <inheritdoc />
    public void Dispose()
    {
      if (_disposed)
        return;

      // Set first, so a second call returns at once and later Subscribe calls throw
      // ObjectDisposedException.
      _disposed = true;
      ForceUnsubscribeAll();
      Interlocked.Exchange(ref _notificationChannelObserver, null)?.Dispose();

      NotificationChannelFactory.Release(this);
    }

    #endregion

    protected override void Unsubscribe(IObserver<JObject> observer)
    {
      lock (_observersSync)
      {
        base.Unsubscribe(observer);

        // When the last subscriber leaves, the link to the TCP channel is disposed and cleared, so
        // the next Subscribe builds a new one.
        if (Observers.IsEmpty)
        {
          Interlocked.Exchange(ref _notificationChannelObserver, null)?.Dispose();
        }
      }
    }

    private void OnNext([NotNull] byte[] value)
    {
      Check.NotNull(value, nameof(value));
      // A zero-length payload carries no JSON; it is logged and not forwarded.
      if (value.Length == 0)
      {
        Logger.Warn(CultureInfo.InvariantCulture, "Empty message received.");
        return;
      }

      var valueText = Encoding.UTF8.GetString(value);
      Logger.Info(CultureInfo.InvariantCulture, "Message received: {0}", valueText);

      JObject message;
      try
      {
        message = JObject.Parse(valueText);
      }
      catch (JsonReaderException ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "Failed to parse JSON document: {0}", valueText);
        return;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "Failed to parse JSON document: {0}", valueText);
        return;
      }

      JToken messageType;
      // Only the presence of message_type is required; its value is not inspected here, and the
      // whole object is forwarded.
      if (!message.TryGetValue(MessageTypeField, out messageType))
      {
        Logger.Error(CultureInfo.InvariantCulture, "Missing message type.");
        return;
      }

      OnMessageReceived(message);
    }

    /// <summary>
    /// Errors and completion from the TCP channel are only traced; subscribers of this channel are
    /// not notified of them.
    /// </summary>
    private void OnError(Exception error) => Logger.Trace(CultureInfo.InvariantCulture, error);

    private void OnCompleted() => Logger.Trace(CultureInfo.InvariantCulture, "OnCompleted");

    private void ThrowIfDisposed()
    {
      if (_disposed)
        throw new ObjectDisposedException(GetType().FullName);
    }
  }
}
