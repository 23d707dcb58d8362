/*
 * Receives length-prefixed messages over an IPv4 TCP connection and publishes each payload to its
 * observers as a byte array. StartReceiving builds a fresh CancellableSocket, waits, and connects
 * with bounded retries. It then runs a long-running loop that reads a four-byte big-endian length
 * header and the body that header announces. When the loop ends or a connect fails,
 * RestartReceiving starts over with a new socket while receiving is still on. A timer sends
 * keep-alive frames, and a failed send also restarts. _connectedLock guards the started and
 * disposed flags, the socket and the loop task; StopReceiving and Dispose cancel and close the
 * socket to wake pending reads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using Foundation.Common.Threading;
using JetBrains.Annotations;
using NLog;

namespace Foundation.NotificationChannel
{
  public sealed class NotificationTcpChannel : ObservableBase<byte[]>, INotificationTcpChannel
  {
    /// <summary>
    /// Connect waits StartReceivingDelay before its first attempt and Reconnect waits
    /// ReconnectInterval before each retry; with MaxReconnectCount at 5, at most four retries
    /// follow the first attempt.
    /// </summary>
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5.0);
    private static readonly TimeSpan StartReceivingDelay = TimeSpan.FromSeconds(5.0);
    private const int MaxReconnectCount = 5;
    /// <summary>
    /// Every frame starts with this many bytes, which hold the body length in network byte order.
    /// </summary>
    private const int HeaderSize = 4;

    /// <summary>
    /// Framed like incoming messages: GetMessageLength reads the header bytes 0,0,0,2 as 2, the
    /// length of the two-byte empty JSON object that follows.
    /// </summary>
    private const string KeepAliveMessageText = "\0\0\0\u0002{}";

    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared sentinel: ReceiveMessage returns this very instance for every read that yields no
    /// usable message, and MessageLoop compares by reference to stop.
    /// </summary>
    private static readonly byte[] EmptyMessage = new byte[0];
    private static readonly byte[] KeepAliveMessage = Encoding.UTF8.GetBytes(KeepAliveMessageText);
    private static readonly string ChannelTypeName = typeof(NotificationTcpChannel).FullName;

    /// <summary>
    /// Concurrent side of a scheduler pair built over the scheduler that is current at
    /// construction; NotifyObserver runs every observer call on it, away from the receive loop.
    /// </summary>
    private readonly TaskScheduler _concurrentScheduler;
    private readonly TimeSpan _keepAliveTimeout;
    private readonly Timer _keepAliveTimer;
    /// <summary>
    /// Recursion is required: StartReceiving and RestartReceiving hold the write lock while
    /// StartReceivingInternal enters it again. Connect also starts synchronously inside that lock
    /// and takes a read lock in ThrowIfDisposed.
    /// </summary>
    private readonly ReaderWriterLockSlim _connectedLock;

    /// <summary>
    /// Current connection, replaced by StartReceivingInternal on each start or restart; disposing
    /// it cancels its token and closes its socket.
    /// </summary>
    private CancellableSocket _client;
    /// <summary>
    /// Last error swallowed by Reconnect; Connect takes it and throws it once the retry count
    /// reaches MaxReconnectCount.
    /// </summary>
    private Exception _lastException;

    private bool _isReceivingStarted;
    private bool _disposed;
    /// <summary>
    /// Attempts counted by Connect's retry loop; reset to zero for each new socket.
    /// </summary>
    private int _connectRetryCount;
    /// <summary>
    /// Task of the current connect-and-receive sequence; TaskServices.CompletedTask when none is
    /// running.
    /// </summary>
    private Task _messageLoopTask;

    public NotificationTcpChannel(IPEndPoint endPoint, TimeSpan keepAliveTimeout)
    {
      EndPoint = Check.NotNull(endPoint, nameof(endPoint));
      _keepAliveTimeout = keepAliveTimeout;
      _messageLoopTask = TaskServices.CompletedTask;
      _keepAliveTimer = new Timer(KeepAliveCallback);

      var schedulerPair = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Current);
      _concurrentScheduler = schedulerPair.ConcurrentScheduler;
      _connectedLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
    }

    public IPEndPoint EndPoint { get; }

    private bool IsReceivingStartedSafe
    {
      get
      {
        _connectedLock.EnterReadLock();
        try
        {
          return _isReceivingStarted;
        }
        finally
        {
          _connectedLock.ExitReadLock();
        }
      }
    }

    /// <summary>
    /// Runs on _concurrentScheduler. A failure inside the observer is logged and rethrown into that
    /// task, which NotifyObserver does not await, so it never reaches the receive loop.
    /// </summary>
    private static void NotifyObserverCore(IObserver<byte[]> observer, byte[] message)
    {
      try
      {
        Check.NotNull(observer, nameof(observer));
        Check.NotNull(message, nameof(message));

        observer.OnNext(message);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}", nameof(NotifyObserverCore));
        throw;
      }
    }

    /// <summary>
    /// Attaches logging only, one continuation per outcome, and returns the same task so callers
    /// can chain on it. For a fault, an exception counts as cancellation when it is an
    /// OperationCanceledException, an ObjectDisposedException naming an object other than this
    /// channel, or a socket OperationAborted error. The first such exception ends the check with a
    /// trace, and each other exception met before it logs the whole flattened set.
    /// </summary>
    private static Task SetMessageLoopTaskContinuations([NotNull] Task messageLoopTask)
    {
      messageLoopTask.ContinueWith(
        _ => Logger.Trace(CultureInfo.InvariantCulture, "Message Loop Task Canceled."), CancellationToken.None,
        TaskContinuationOptions.LazyCancellation | TaskContinuationOptions.NotOnRanToCompletion |
        TaskContinuationOptions.NotOnFaulted, TaskScheduler.Current);

      messageLoopTask.ContinueWith(
        antecedent =>
        {
          var exceptions = antecedent.Exception?.Flatten();
          foreach (var ex in exceptions.InnerExceptions)
          {
            if (ex is OperationCanceledException ||
                ex is ObjectDisposedException && !ChannelTypeName.Equals(((ObjectDisposedException) ex).ObjectName, StringComparison.Ordinal) ||
                ex is SocketException && ((SocketException) ex).SocketErrorCode == SocketError.OperationAborted)
            {
              Logger.Trace(CultureInfo.InvariantCulture, "Message Loop Task Canceled.");
              return;
            }

            Logger.Error(exceptions, CultureInfo.InvariantCulture, "Message Loop Task Faulted.");
          }
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Current);

      messageLoopTask.ContinueWith(_ => Logger.Trace(CultureInfo.InvariantCulture, "Message Loop Task RanToCompletion"),
        CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Current);

      return messageLoopTask;
    }

    /// <summary>
    /// Only drops the reference by putting CompletedTask in its place; it neither waits for nor
    /// cancels the running task, which callers stop by disposing the CancellableSocket.
    /// </summary>
    private static void FinishMessageLoopTask(ref Task messageLoopTask)
    {
      if (messageLoopTask == null || messageLoopTask == TaskServices.CompletedTask)
        return;

      messageLoopTask = TaskServices.CompletedTask;
    }

    /// <summary>
    /// Reads the first four bytes as an unsigned integer in host order, then swaps them out of
    /// network order. Example: header 00 00 01 00 gives a 256-byte body. A value with the top bit
    /// set comes out negative after the cast, and ReceiveMessage rejects it.
    /// </summary>
    private static int GetMessageLength(byte[] header)
    {
      Check.NotNull(header, nameof(header));

      if (header.Length < HeaderSize)
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} length must be grate then {1}", new object[] { header, HeaderSize }));

      return IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(header, 0));
    }

    #region IDisposable members

    /// <inheritdoc />
    public void Dispose()
    {
      if (_disposed)
        return;

      // Observers are dropped before the connection is torn down.
      ForceUnsubscribeAll();

      _connectedLock.EnterWriteLock();
      try
      {
        // Set before the socket closes, so the message loop that wakes on the close does not
        // restart receiving on this channel.
        _disposed = true;
        FinishMessageLoopTask(ref _messageLoopTask);
        _keepAliveTimer.Dispose();

        _client?.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}", nameof(Dispose));
      }
      finally
      {
        NotificationChannelFactory.Release(this);
        _connectedLock.ExitWriteLock();
      }

      // Disposed only after the write lock is released, since the lock cannot be disposed while
      // held.
      _connectedLock.Dispose();
    }

    #endregion

    /// <summary>
    /// Idempotent: a second call only warns. The upgradeable read lets the flag check and the move
    /// to the write lock happen without another caller starting in between. The returned task is
    /// only stored, and the first connect attempt begins after StartReceivingDelay.
    /// </summary>
    public void StartReceiving()
    {
      ThrowIfDisposed();

      Logger.Trace(CultureInfo.InvariantCulture, "StartReceiving");

      _connectedLock.EnterUpgradeableReadLock();
      try
      {
        if (_isReceivingStarted)
        {
          Logger.Warn(CultureInfo.InvariantCulture, "{0}: already started.", nameof(StartReceiving));
          return;
        }
        _connectedLock.EnterWriteLock();
        try
        {
          _isReceivingStarted = true;
          _messageLoopTask = StartReceivingInternal();
        }
        finally
        {
          _connectedLock.ExitWriteLock();
        }
      }
      finally
      {
        _connectedLock.ExitUpgradeableReadLock();
      }
    }

    /// <summary>
    /// Turns receiving off before closing the socket, so the message loop and any pending connect
    /// see the cleared flag and RestartReceiving builds no new connection. The keep-alive timer is
    /// stopped too. The socket is not replaced here; the next StartReceiving creates a new one.
    /// </summary>
    public void StopReceiving()
    {
      ThrowIfDisposed();

      Logger.Trace(CultureInfo.InvariantCulture, "StopReceiving");

      _connectedLock.EnterUpgradeableReadLock();
      try
      {
        if (!_isReceivingStarted)
        {
          Logger.Warn(CultureInfo.InvariantCulture, "{0}: already stopped.", nameof(StopReceiving));
          return;
        }
        _connectedLock.EnterWriteLock();
        try
        {
          _isReceivingStarted = false;
          FinishMessageLoopTask(ref _messageLoopTask);
          _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
          _client?.Dispose();
        }
        finally
        {
          _connectedLock.ExitWriteLock();
        }
      }
      finally
      {
        _connectedLock.ExitUpgradeableReadLock();
      }
    }

    /// <summary>
    /// Each message goes to each observer in its own task on the concurrent scheduler, so the
    /// receive loop never waits for observers, and calls for different messages may run at the same
    /// time.
    /// </summary>
    protected override void NotifyObserver(IObserver<byte[]> observer, byte[] message)
    {
      Task.Factory
        .StartNew(() => NotifyObserverCore(observer, message), CancellationToken.None, TaskCreationOptions.None, _concurrentScheduler);
    }
    private void ThrowIfDisposed()
    {
      _connectedLock.EnterReadLock();
      try
      {
        if (_disposed)
          throw new ObjectDisposedException(ChannelTypeName);
      }
      finally
      {
        _connectedLock.ExitReadLock();
      }
    }

    /// <summary>
    /// Applies a new keep-alive timeout as both the timer's due time and its period.
    /// </summary>
    private void HandleKeepAliveTimeoutValueChanged([NotNull] object sender, [NotNull] ValueEventArgs<TimeSpan> e)
    {
      var timeout = e.Value;
      _keepAliveTimer.Change(timeout, timeout);
    }

    /// <summary>
    /// Timer callback that sends one keep-alive frame on the current socket. It skips when there is
    /// no live, uncancelled socket or when receiving is off. A short send or a faulted send starts
    /// a new connection through RestartReceiving. Both continuations take the socket's token, so
    /// they do not run once that socket has been cancelled.
    /// </summary>
    private void KeepAliveCallback(object state)
    {
      // Read through Interlocked to see the latest socket without taking _connectedLock.
      var client = Interlocked.CompareExchange(ref _client, null, null);
      if (client == null || client.IsDisposed || client.Cancellation.IsCancellationRequested || !IsReceivingStartedSafe)
        return;

      Logger.Trace(CultureInfo.InvariantCulture, "Send Keep Alive packet.");

      try
      {
        var cancellationToken = client.Cancellation.Token;

        var sendTask = client.Socket.SendAsync(KeepAliveMessage, 0, KeepAliveMessage.Length);
        // Runs only for a completed send; fewer bytes than the frame length counts as a failure.
        sendTask.ContinueWith(task =>
        {
          var transmittedBytes = task.Result;
          Logger.Trace(CultureInfo.InvariantCulture, "Keep Alive transmitted bytes:{0}.", transmittedBytes);

          if (transmittedBytes != KeepAliveMessage.Length)
          {
            Logger.Warn(CultureInfo.InvariantCulture, "Failed to send keep-alive.");
            // Restart connection.
            RestartReceiving();
          }
          return;
        }, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Current);

        // Runs only for a faulted send: cancellation-like exceptions are traced and skipped, and
        // any other exception logs the whole set. In every faulted case the connection is
        // restarted.
        sendTask.ContinueWith(antecedent =>
        {
          var exceptions = antecedent.Exception?.Flatten();
          foreach (var ex in exceptions.InnerExceptions)
          {
            if (ex is OperationCanceledException ||
                ex is ObjectDisposedException && cancellationToken.IsCancellationRequested ||
                ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.OperationAborted && cancellationToken.IsCancellationRequested)
            {
              Logger.Trace(CultureInfo.InvariantCulture, "{0}: send keep-alive Canceled.", nameof(KeepAliveCallback));
              continue;
            }

            Logger.Error(exceptions, CultureInfo.InvariantCulture, "{0}: Failed to send keep-alive.", nameof(KeepAliveCallback));
          }

          //Restart connection.
          RestartReceiving();

          return;
        }, cancellationToken, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Current);
      }
      catch (ObjectDisposedException ex)
      {
        // Logged only; unlike other failures it is not passed to ExceptionPolicy.
        Logger.Error(ex, "{0}: Failed to execute keep alive timer callback.", nameof(KeepAliveCallback));
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "{0}: Failed to execute keep alive timer callback.", nameof(KeepAliveCallback));
        ExceptionPolicy.ReportException(ex);
      }
    }

    /// <summary>
    /// One retry used by Connect: after ReconnectInterval it tries the same socket again, but only
    /// while receiving is on and the socket is still unconnected. Cancellation-like exceptions
    /// propagate and end Connect. Any other error is logged and kept in _lastException instead of
    /// being thrown, so the retry loop continues.
    /// </summary>
    private async Task Reconnect([NotNull] Socket socket, CancellationToken cancellationToken)
    {
      try
      {
        cancellationToken.ThrowIfCancellationRequested();

        Logger.Trace(CultureInfo.InvariantCulture, "{0}: Trying {1} number of times.", nameof(Connect), _connectRetryCount);

        if (IsReceivingStartedSafe && !socket.Connected)
        {
          await Task.Delay(ReconnectInterval, cancellationToken);
          await socket.ConnectAsync(EndPoint);
        }
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (SocketException ex) when(ex.SocketErrorCode == SocketError.OperationAborted && cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}", nameof(Reconnect));
        Interlocked.Exchange(ref _lastException, ex);
      }
    }

    /// <summary>
    /// Replaces the connection and starts the sequence of Connect followed by HandleConnectResult,
    /// whose unwrapped task becomes the new message loop task. Returns CompletedTask when receiving
    /// is off. Callers already hold the write lock, and the recursive lock lets this method enter
    /// it again.
    /// </summary>
    private Task StartReceivingInternal()
    {
      _connectedLock.EnterUpgradeableReadLock();
      try
      {
        if (!_isReceivingStarted)
          return TaskServices.CompletedTask;

        _connectedLock.EnterWriteLock();
        try
        {
          // Each new socket gets a fresh retry budget.
          _connectRetryCount = 0;
          FinishMessageLoopTask(ref _messageLoopTask);
          // Disposing the old socket cancels its token, which ends its message loop and stops its
          // pending continuations.
          _client?.Dispose();
          _client = new CancellableSocket();

          var cancellationToken = _client.Cancellation.Token;
          // LazyCancellation keeps HandleConnectResult from being cancelled before Connect
          // completes. Once the token is cancelled, HandleConnectResult does not run and the
          // returned task ends cancelled.
          return SetMessageLoopTaskContinuations(Connect(_client.Socket, cancellationToken)).ContinueWith(t => HandleConnectResult(t, _client.Socket, cancellationToken), cancellationToken, TaskContinuationOptions.LazyCancellation, TaskScheduler.Default).Unwrap();
        }
        finally
        {
          _connectedLock.ExitWriteLock();
        }
      }
      finally
      {
        _connectedLock.ExitUpgradeableReadLock();
      }
    }

    /// <summary>
    /// Starts a new connection under the write lock as long as receiving is on.
    /// StartReceivingInternal returns CompletedTask only when receiving is off, which also ends the
    /// loop, so the body normally runs once. Throws ObjectDisposedException once the channel is
    /// disposed.
    /// </summary>
    private void RestartReceiving()
    {
      ThrowIfDisposed();

      Logger.Trace(CultureInfo.InvariantCulture, "RestartReceiving");
      var messageLoopTask = TaskServices.CompletedTask;
      while (IsReceivingStartedSafe && messageLoopTask == TaskServices.CompletedTask)
      {
        _connectedLock.EnterWriteLock();
        messageLoopTask = StartReceivingInternal();
        _messageLoopTask = messageLoopTask ?? TaskServices.CompletedTask;
        _connectedLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Runs after Connect ends. On a connected, uncancelled socket it arms the keep-alive timer and
    /// starts MessageLoop as a long-running task, returning that task unwrapped. A faulted connect
    /// is logged, apart from cancellation-like errors, and restarted unless the token was
    /// cancelled. Any other outcome, such as running out of retries with no stored error, ends with
    /// CompletedTask and no restart.
    /// </summary>
    private Task HandleConnectResult(
      [NotNull] Task antecedent, [NotNull] Socket socket, CancellationToken cancellationToken)
    {
      if (antecedent.Status == TaskStatus.RanToCompletion && socket.Connected && !cancellationToken.IsCancellationRequested)
      {
        _keepAliveTimer.Change(_keepAliveTimeout, _keepAliveTimeout);
        try
        {
          return Task.Factory.StartNew(
            async () => await MessageLoop(socket, cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
        }
        catch (ObjectDisposedException)
        {
          // StartNew throws here when the token's source has already been disposed; the sequence
          // then ends quietly.
          return TaskServices.CompletedTask;
        }
      }

      if (antecedent.IsFaulted)
      {
        var exceptions = antecedent.Exception?.Flatten();
        foreach (var ex in exceptions.InnerExceptions)
        {
          if (ex is OperationCanceledException || ex is ObjectDisposedException && cancellationToken.IsCancellationRequested ||
              ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.OperationAborted && cancellationToken.IsCancellationRequested)
            continue;

          Logger.Error(exceptions, CultureInfo.InvariantCulture, "{0}", nameof(HandleConnectResult));
        }

        if (!cancellationToken.IsCancellationRequested)
          RestartReceiving();
        return TaskServices.CompletedTask;
      }

      return TaskServices.CompletedTask;
    }

    /// <summary>
    /// Waits StartReceivingDelay, makes one attempt, then retries through Reconnect while the
    /// socket stays unconnected. The retry loop is entered only when ConnectAsync returns without
    /// connecting. A SocketException from the first attempt goes to the general catch, where it is
    /// logged and rethrown.
    /// </summary>
    private async Task Connect([NotNull] Socket socket, CancellationToken cancellationToken)
    {
      Check.NotNull(socket, nameof(socket));

      ThrowIfDisposed();

      try
      {
        cancellationToken.ThrowIfCancellationRequested();

        Logger.Trace(CultureInfo.InvariantCulture, "{0}: wait for {1:0} seconds before connect.", nameof(Connect), StartReceivingDelay.TotalSeconds);
        await Task.Delay(StartReceivingDelay, cancellationToken);

        Logger.Trace(CultureInfo.InvariantCulture, "{0}: Trying connect to {1}.", nameof(Connect), EndPoint);
        await socket.ConnectAsync(EndPoint);

        // The increment happens before the compare, so counts 1 to 4 each allow a retry and the
        // fifth increment stops the loop: one attempt plus at most four retries.
        while (IsReceivingStartedSafe && !socket.Connected && cancellationToken.CanBeCanceled && Interlocked.Increment(ref _connectRetryCount) < MaxReconnectCount)
        {
          await Reconnect(socket, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (socket.Connected)
        {
          Logger.Info(CultureInfo.InvariantCulture, "{0}: successfully connected.", nameof(Connect));
        }
        else
        {
          // After the retries, the last swallowed error is thrown so HandleConnectResult sees a
          // fault and restarts; with no stored error, Connect completes normally and no restart
          // follows.
          var count = Interlocked.CompareExchange(ref _connectRetryCount, 0, 0);
          if (count >= MaxReconnectCount)
          {
            Logger.Warn(CultureInfo.InvariantCulture, "{0}: Exceeded {1} number of tries. Quitting.", nameof(Connect), count);
            var lastException = Interlocked.Exchange(ref _lastException, null);
            if (lastException != null)
              throw lastException;
          }
        }
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted && cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}", nameof(Connect));
        throw;
      }
    }

    /// <summary>
    /// Runs on its own long-running task for one socket. It forwards each received payload to
    /// observers until receiving is off, the socket disconnects or a read yields nothing usable. It
    /// then asks RestartReceiving for a new connection.
    /// </summary>
    private async Task MessageLoop([NotNull] Socket socket, CancellationToken cancellationToken)
    {
      Check.NotNull(socket, nameof(socket));

      ThrowIfDisposed();
      cancellationToken.ThrowIfCancellationRequested();

      Logger.Info(CultureInfo.InvariantCulture, "Start Message Loop");

      while (IsReceivingStartedSafe && socket.Connected && cancellationToken.CanBeCanceled)
      {
        var message = await ReceiveMessage(socket, cancellationToken);
        // Reference comparison with the sentinel: only ReceiveMessage's failure and zero-length
        // results stop the loop.
        if (EmptyMessage.Equals(message))
          break;

        OnMessageReceived(message);
      }

      // Also reached after StopReceiving, when RestartReceiving builds nothing because receiving
      // is off. After Dispose it throws ObjectDisposedException, which faults this task.
      RestartReceiving();
    }

    /// <summary>
    /// Reads one frame: the length header, then exactly that many body bytes, returned as a new
    /// array. A closed peer, a zero or negative length, cancellation or any other failure returns
    /// the shared EmptyMessage instead of throwing. Cancellation-like exceptions are swallowed
    /// silently and others are logged.
    /// </summary>
    private async Task<byte[]> ReceiveMessage([NotNull] Socket socket, CancellationToken cancellationToken)
    {
      Check.NotNull(socket, nameof(socket));

      ThrowIfDisposed();

      try
      {
        cancellationToken.ThrowIfCancellationRequested();

        if (!socket.Connected)
        {
          Logger.Error(CultureInfo.InvariantCulture, "Client not connected.");
          return EmptyMessage;
        }

        var header = new byte[HeaderSize];
        Logger.Trace(CultureInfo.InvariantCulture, "Try read message header.");
        var headerSize = await socket.ReceiveAsync(header, 0, header.Length);
        // TCP may deliver the header in pieces: the rest is read until it is whole or the peer
        // closes.
        while (headerSize > 0 && headerSize < HeaderSize)
        {
          var bytesRead = await socket.ReceiveAsync(header, headerSize, HeaderSize - headerSize);
          if (bytesRead == 0)
            break;
          headerSize += bytesRead;
        }
        cancellationToken.ThrowIfCancellationRequested();

        // A partial header means the peer closed mid-header and the frame boundary is lost, so the
        // connection is given up.
        if (headerSize == 0 || headerSize < HeaderSize)
        {
          Logger.Warn(CultureInfo.InvariantCulture, "Can't read message header, pleas reconnect.");
          return EmptyMessage;
        }

        var messageLength = GetMessageLength(header);
        Logger.Info(CultureInfo.InvariantCulture, "Header received, HeaderSize:{0}, MessageLength:{1}", headerSize, messageLength);
        // A zero length is treated like a closed connection, so MessageLoop stops and reconnects.
        if (messageLength == 0)
          return EmptyMessage;

        if (messageLength < 0)
        {
          Logger.Warn(CultureInfo.InvariantCulture, "Invalid message length {0}, pleas reconnect.", messageLength);
          return EmptyMessage;
        }

        // Buffer for one read, capped by the body length and by the socket's receive buffer size,
        // with HeaderSize as the floor. Example: a 100000-byte body with a 65536-byte receive
        // buffer uses a 65536-byte chunk and at least two reads.
        var chunk = new byte[Math.Min(messageLength, Math.Max(socket.ReceiveBufferSize, HeaderSize))];

        Logger.Trace(CultureInfo.InvariantCulture, "Try read message header.");
        using (var received = new MemoryStream())
        {
          var totalBytesRead = 0;
          while (totalBytesRead < messageLength)
          {
            cancellationToken.ThrowIfCancellationRequested();
            // Never asks for more than the frame's remaining bytes, so the next frame's header
            // stays in the socket.
            var bytesRead = await socket.ReceiveAsync(chunk, 0, Math.Min(chunk.Length, messageLength - totalBytesRead));
            totalBytesRead += bytesRead;
            Logger.Info(CultureInfo.InvariantCulture, "Read message, bytes received:{0}, total bytes received:{1} of {2}", bytesRead, totalBytesRead, messageLength);
            // Zero bytes means the peer closed the connection before the body was complete.
            if (bytesRead == 0)
            {
              Logger.Warn(CultureInfo.InvariantCulture, "Can't read message data, pleas reconnect.");
              return EmptyMessage;
            }
            received.Write(chunk, 0, bytesRead);
          }
          return received.ToArray();
        }
      }
      catch (OperationCanceledException)
      {
      }
      catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
      {
      }
      catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted && cancellationToken.IsCancellationRequested)
      {
      }
      catch (Exception ex)
      {
        Logger.Error(ex, CultureInfo.InvariantCulture, "{0}", nameof(ReceiveMessage));
      }
      // Reached only from the catch blocks; successful and early-exit paths return inside the try.
      return EmptyMessage;
    }
    /// <summary>
    /// Couples one IPv4 TCP socket with the cancellation source for everything started on it, so
    /// closing it cancels pending work and closes the socket in one step. StartReceivingInternal
    /// creates a new one for each connection rather than reusing a disposed one.
    /// </summary>
    private class CancellableSocket : IDisposable
    {
      private bool _disposed;

      public CancellableSocket()
      {
        Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        Cancellation = new CancellationTokenSource();
      }

      [NotNull]
      public Socket Socket { get; }

      [NotNull]
      public CancellationTokenSource Cancellation { get; }

      public bool IsDisposed => _disposed;

      /// <summary>
      /// Cancels before closing, so operations that wake on the closed socket find the token
      /// cancelled and treat their exceptions as cancellation.
      /// </summary>
      public void Close()
      {
        if (_disposed)
          return;

        if (!Cancellation.IsCancellationRequested)
          Cancellation.Cancel();

        Socket.Close();
      }

      /// <summary>
      /// Close runs first, so cancellation and the socket close happen before the objects are
      /// disposed; later calls return at once.
      /// </summary>
      public void Dispose()
      {
        if (_disposed)
          return;

        Close();

        Socket.Dispose();
        Cancellation.Dispose();

        _disposed = true;
      }
    }
  }
}
