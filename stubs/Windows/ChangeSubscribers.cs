// Stand-in support for the IP Helper change notifications (NotifyIpInterfaceChange,
// NotifyRouteChange2, NotifyUnicastIpAddressChange and CancelMibChangeNotify2): keeps the
// registered callbacks, hands out the handle whose release cancels a registration, and delivers
// notifications to the registrations of the row's address family.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Foundation.Common.Networking
{
    internal sealed class ChangeSubscribers<TRow> where TRow : class
    {
        private readonly object _sync = new object();
        private readonly Dictionary<long, Subscriber> _subscribers = new Dictionary<long, Subscriber>();
        private readonly Func<TRow, AddressFamily> _familyOf;
        private readonly Action<bool> _hasSubscribersChanged;
        private long _lastId;

        /// <param name="familyOf">The address family of a row.</param>
        /// <param name="hasSubscribersChanged">Called with true on the first registration and false after the last.</param>
        public ChangeSubscribers(Func<TRow, AddressFamily> familyOf, Action<bool> hasSubscribersChanged)
        {
            _familyOf = familyOf;
            _hasSubscribersChanged = hasSubscribersChanged;
        }

        /// <summary>
        /// Registers a callback. The context is passed back as a GCHandle's IntPtr, as the native
        /// caller context; IntPtr.Zero when it is null.
        /// </summary>
        public SafeHandle Add(AddressFamily family, Action<IntPtr, TRow, MibNotificationType> callback, object context,
            Func<IEnumerable<TRow>> initialRows)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            if (family != AddressFamily.Unspecified && family != AddressFamily.InterNetwork && family != AddressFamily.InterNetworkV6)
            {
                throw new ArgumentOutOfRangeException(nameof(family), family, "Only Unspecified, InterNetwork and InterNetworkV6 are allowed.");
            }

            var contextHandle = context == null ? default : GCHandle.Alloc(context);
            var subscriber = new Subscriber(family, callback, contextHandle.IsAllocated ? GCHandle.ToIntPtr(contextHandle) : IntPtr.Zero);
            bool first;
            long id;
            lock (_sync)
            {
                id = ++_lastId;
                first = _subscribers.Count == 0;
                _subscribers.Add(id, subscriber);
            }

            if (first) _hasSubscribersChanged(true);

            if (initialRows != null)
            {
                foreach (var row in initialRows().Where(r => subscriber.Wants(_familyOf(r))))
                {
                    subscriber.Callback(subscriber.Context, row, MibNotificationType.Initial);
                }
            }

            return new Registration(this, id, contextHandle);
        }

        /// <summary>Delivers a notification on the calling thread, outside any lock.</summary>
        public void Notify(TRow row, MibNotificationType type)
        {
            Subscriber[] subscribers;
            lock (_sync)
            {
                subscribers = _subscribers.Values.ToArray();
            }

            var family = _familyOf(row);
            foreach (var subscriber in subscribers.Where(s => s.Wants(family)))
            {
                subscriber.Callback(subscriber.Context, row, type);
            }
        }

        /// <summary>
        /// Delivers what differs between two snapshots of the rows: Delete for rows gone, Add for new
        /// rows, Parameter for rows whose values changed.
        /// </summary>
        public void NotifyDifferences<TKey>(IReadOnlyDictionary<TKey, TRow> before, IReadOnlyDictionary<TKey, TRow> after,
            Func<TRow, TRow, bool> differ)
        {
            foreach (var gone in before.Where(p => !after.ContainsKey(p.Key)))
            {
                Notify(gone.Value, MibNotificationType.Delete);
            }

            foreach (var now in after)
            {
                if (!before.TryGetValue(now.Key, out var old))
                {
                    Notify(now.Value, MibNotificationType.Add);
                }
                else if (differ(old, now.Value))
                {
                    Notify(now.Value, MibNotificationType.Parameter);
                }
            }
        }

        private void Remove(long id)
        {
            bool last;
            lock (_sync)
            {
                last = _subscribers.Remove(id) && _subscribers.Count == 0;
            }

            if (last) _hasSubscribersChanged(false);
        }

        private sealed class Subscriber
        {
            public Subscriber(AddressFamily family, Action<IntPtr, TRow, MibNotificationType> callback, IntPtr context)
            {
                Family = family;
                Callback = callback;
                Context = context;
            }

            public AddressFamily Family { get; }

            public Action<IntPtr, TRow, MibNotificationType> Callback { get; }

            public IntPtr Context { get; }

            public bool Wants(AddressFamily family) => Family == AddressFamily.Unspecified || Family == family;
        }

        /// <summary>The notification handle; releasing it cancels the registration (CancelMibChangeNotify2).</summary>
        private sealed class Registration : SafeHandleZeroOrMinusOneIsInvalid
        {
            private readonly ChangeSubscribers<TRow> _owner;
            private readonly long _id;
            private GCHandle _context;

            public Registration(ChangeSubscribers<TRow> owner, long id, GCHandle context)
                : base(true)
            {
                _owner = owner;
                _id = id;
                _context = context;
                SetHandle(new IntPtr(id));
            }

            protected override bool ReleaseHandle()
            {
                _owner.Remove(_id);
                if (_context.IsAllocated) _context.Free();
                return true;
            }
        }
    }
}
