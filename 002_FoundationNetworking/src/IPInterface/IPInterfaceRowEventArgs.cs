using System;
using Foundation.Annotations;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.IPInterface
{
    /// <summary>
    ///     Provides data for the <see cref="IPInterfaceNotificationSource.IPInterfaceChanged" /> event.
    /// </summary>
    public sealed class IPInterfaceRowEventArgs : EventArgs
    {
        /// <summary>
        /// Throws if the row is null.
        /// </summary>
        internal IPInterfaceRowEventArgs(IPInterfaceRow row, MibNotificationType type)
        {
            IPInterfaceRow = row.NotNull(nameof(row));
            Type = type;
        }

        /// <summary>
        ///     Gets the targeted IP interface <see cref="IPInterfaceRow" />.
        /// </summary>
        [NotNull]
        public IPInterfaceRow IPInterfaceRow { get; }

        /// <summary>
        ///     Gets the notification type.
        /// </summary>
        public MibNotificationType Type { get; }
    }
}
