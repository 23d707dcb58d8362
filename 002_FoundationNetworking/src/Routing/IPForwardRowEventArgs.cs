using System;
using Foundation.Annotations;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.Routing
{
    /// <summary>
    ///     Notifies of changes to the <see cref="IPForwardRow" />.
    /// </summary>
    public sealed class IPForwardRowEventArgs : EventArgs
    {
        /// <summary>
        /// Throws if the row is null, so the row property is never null.
        /// </summary>
        internal IPForwardRowEventArgs(IPForwardRow row, MibNotificationType type)
        {
            Type = type;
            IPForwardRow = row.NotNull(nameof(row));
        }

        /// <summary>
        ///     Gets the changed network address information.
        /// </summary>
        [NotNull]
        public IPForwardRow IPForwardRow { get; }

        /// <summary>
        ///     Gets the change type.
        /// </summary>
        public MibNotificationType Type { get; }
    }
}
