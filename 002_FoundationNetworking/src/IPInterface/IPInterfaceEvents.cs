/*
 * Splits the single change event of an IP interface notification source into separate added,
 * changed and removed events. The constructor attaches its handler and then enables the source.
 * Dispose disables the source and then detaches the handler, so each instance holds exactly one
 * enable on the source for its lifetime. The notification type picks which public event receives
 * the row.
 */
using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.IPInterface
{
    /// <inheritdoc />
    internal sealed class IPInterfaceEvents : IIPInterfaceEvents
    {
        public IPInterfaceEvents(IIPInterfaceNotificationSource source)
        {
            Source = source.NotNull(nameof(source));
            Source.IPInterfaceChanged += HandleIPInterfaceChanged;
            // Enable runs after the handler is attached, so a notification raised as soon as the
            // source is enabled already has a listener.
            Source.Enable();
        }

        public event ValueEventHandler<IPInterfaceRow>? RowAdded;

        public event ValueEventHandler<IPInterfaceRow>? RowChanged;

        public event ValueEventHandler<IPInterfaceRow>? RowRemoved;

        private IIPInterfaceNotificationSource Source { get; }

        /// <inheritdoc />
        public void Dispose()
        {
            Source.Disable();
            Source.IPInterfaceChanged -= HandleIPInterfaceChanged;
        }

        /// <summary>
        ///     Emits a proper event when the IP interface notification source signals a change.
        /// </summary>
        /// <param name="sender">The IP interface notification source.</param>
        /// <param name="e">The changed row.</param>
        private void HandleIPInterfaceChanged([CanBeNull] object? sender, IPInterfaceRowEventArgs e)
        {
            ValueEventHandler<IPInterfaceRow>? handler;

            // Add maps to RowAdded, Delete to RowRemoved and Parameter to RowChanged; any other
            // type throws.
            switch (e.Type)
            {
                case MibNotificationType.Add:
                    handler = RowAdded;
                    break;
                case MibNotificationType.Delete:
                    handler = RowRemoved;
                    break;
                case MibNotificationType.Parameter:
                    handler = RowChanged;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(e.Type), e.Type, "Unexpected IP interface notification type.");
            }

            // The delegate was copied into a local, so a subscriber leaving on another thread
            // after the switch does not change which delegate is called.
            handler.SafeEmit(this, e.IPInterfaceRow);
        }
    }
}
