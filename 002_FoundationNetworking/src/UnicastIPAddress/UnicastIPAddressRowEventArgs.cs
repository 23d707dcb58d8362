using System;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking.UnicastIPAddress
{
    /// <summary>
    ///     Notifies of changes to the <see cref="UnicastIPAddressRow"/>.
    /// </summary>
    public sealed class UnicastIPAddressRowEventArgs : EventArgs
    {
        /// <summary>
        /// The row is taken as given, without the null check that the other row event args perform.
        /// </summary>
        internal UnicastIPAddressRowEventArgs(UnicastIPAddressRow row, MibNotificationType type)
        {
            UnicastIPAddressRow = row;
            Type = type;
        }

        /// <summary>
        ///     Gets the changed network address information.
        /// </summary>
        [NotNull]
        public UnicastIPAddressRow UnicastIPAddressRow { get; }

        /// <summary>
        ///     Gets the change type.
        /// </summary>
        public MibNotificationType Type { get; }
    }
}
