/*
 * Holds at most one open WCF channel, created lazily under a lock. GetChannel opens a channel when
 * none exists and raises Establish on the thread pool. A Faulted or Closed event on that channel
 * aborts it, clears it, and raises Drop, so the next GetChannel opens a fresh one. Dispose raises
 * Disposing, then unhooks those handlers and closes the channel with a short timeout, aborting if
 * that fails; after that, GetChannel throws ObjectDisposedException.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Annotations;
using JetBrains.Annotations;

namespace Foundation.Rpc.Client.Internal
{
    internal sealed class ServiceCommunication : IServiceCommunication, IServiceCommunicationInternal, IEstablishedChannelProvider, IDisposable
    {
        [NotNull] private readonly IChannelFactory _channelFactory;
        [NotNull] private readonly ICallbackChannel _callbackChannel;
        [NotNull] private readonly object _channelLock;

        /// <summary>
        /// Null means no usable channel; it is only assigned while holding _channelLock.
        /// </summary>
        [CanBeNull] private IChannel _channel;

        private bool _isDisposed;

        public ServiceCommunication([NotNull] IChannelFactory channelFactory, [NotNull] ICallbackChannel callbackChannel)
        {
            _channelFactory = channelFactory;
            _callbackChannel = callbackChannel;
            _channelLock = new object();
        }

        public event EventHandler Establish;
        public event EventHandler<DropEventArgs> Drop;
        public event EventHandler Disposing;

        public bool IsEstablished
        {
            get
            {
                lock (_channelLock)
                {
                    return _channel != null;
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // This first check is made without the lock, so the flag is checked again inside it.
            if (_isDisposed)
            {
                return;
            }

            // Raised before the channel is closed, so handlers can still reach it.
            Disposing?.Invoke(this, EventArgs.Empty);

            lock (_channelLock)
            {
                if (_isDisposed)
                {
                    return;
                }

                if (_channel is ICommunicationObject communicationObject)
                {
                    // Unhooked first so that closing or aborting below does not reach the drop
                    // handler and raise Drop during disposal.
                    communicationObject.Faulted -= CommunicationObjectOnFaulted;
                    communicationObject.Closed -= CommunicationObjectOnFaulted;

                    // Only an opened channel is closed gracefully; in any other state it is just
                    // released.
                    if (communicationObject.State == CommunicationState.Opened)
                    {
                        try
                        {
                            _channel.UnsubscribeFromEvents();

                            // Closing gets only 5 ms; a failed or slow close falls back to Abort.
                            var closeTimeout = TimeSpan.FromMilliseconds(5);
                            communicationObject.Close(closeTimeout);
                        }
                        catch (CommunicationException)
                        {
                            communicationObject.Abort();
                        }
                        catch (TimeoutException)
                        {
                            communicationObject.Abort();
                        }
                    }

                    // Cleared in every case, so disposal never leaves a reference behind.
                    _channel = null;
                }

                // Set under the lock, so a GetChannel waiting for the lock sees it and throws.
                _isDisposed = true;
            }
        }

        public IChannel GetChannel()
        {
            lock (_channelLock)
            {
                ThrowIfDisposed();

                // After a drop the field is null again, so this call reopens the channel.
                if (_channel == null)
                {
                    // If opening throws, _channel stays null, Establish is not raised and the
                    // exception reaches the caller.
                    _channel = CreateNewChannel();

                    // Raised on the thread pool so that handlers do not run while this thread
                    // holds the lock.
                    Task.Run(() => { Establish?.Invoke(this, EventArgs.Empty); });
                }

                return _channel;
            }
        }

        [NotNull]
        private IChannel CreateNewChannel()
        {
            // The callback channel is passed in so that calls from the service reach
            // CallbackObservable.
            var channel = _channelFactory.Create(_callbackChannel);
            // Assumes every created channel is also an ICommunicationObject; the cast throws
            // otherwise.
            var communicationObject = (ICommunicationObject) channel;
            try
            {
                // Opening gets 100 ms; on failure the channel is aborted and the exception
                // rethrown.
                var openTimeout = TimeSpan.FromMilliseconds(100);
                communicationObject.Open(openTimeout);
                channel.SubscribeToEvents();

                // Closed is routed to the same handler, so even an orderly close counts as a drop.
                communicationObject.Faulted += CommunicationObjectOnFaulted;
                communicationObject.Closed += CommunicationObjectOnFaulted;

                return channel;
            }
            catch
            {
                // Aborts on any failure, including one from SubscribeToEvents after a successful
                // open.
                communicationObject.Abort();
                throw;
            }
        }

        private void CommunicationObjectOnFaulted(object sender, EventArgs e)
        {
            // Detached first: aborting a faulted channel raises Closed, which would drop it twice.
            ((ICommunicationObject) sender).Faulted -= CommunicationObjectOnFaulted;
            ((ICommunicationObject) sender).Closed -= CommunicationObjectOnFaulted;
            ((ICommunicationObject) sender).Abort();

            // Once cleared, the next GetChannel creates a new channel.
            lock (_channelLock)
            {
                _channel = null;
            }

            // Raised after the lock is released, on whichever thread raised the WCF event.
            Drop?.Invoke(this, new DropEventArgs(true));
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(ServiceCommunication));
            }
        }
    }
}
