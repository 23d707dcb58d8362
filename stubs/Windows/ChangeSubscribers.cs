// Stand-in support for the IP Helper change notifications (NotifyIpInterfaceChange,
// NotifyRouteChange2, NotifyUnicastIpAddressChange and CancelMibChangeNotify2): keeps the
// registered callbacks, hands out the handle whose release cancels a registration, and delivers
// notifications to the registrations of the row's address family. For rows read from the machine,
// while a registration exists, each change of the machine's network is delivered as the
// differences from the rows last read.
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
        private readonly Func<IEnumerable<TRow>> _readRows;
        private readonly Func<TRow, object> _keyOf;
        private readonly Func<TRow, TRow, bool> _differ;
        private IReadOnlyDictionary<object, TRow> _known;
        private long _lastId;

        /// <param name="familyOf">The address family of a row.</param>
        public ChangeSubscribers(Func<TRow, AddressFamily> familyOf)
        {
            _familyOf = familyOf;
        }

        /// <param name="familyOf">The address family of a row.</param>
        /// <param name="readRows">Reads the machine's rows.</param>
        /// <param name="keyOf">What identifies a row from one reading to the next.</param>
        /// <param name="differ">Whether a row's values changed (a Parameter notification).</param>
        public ChangeSubscribers(Func<TRow, AddressFamily> familyOf, Func<IEnumerable<TRow>> readRows, Func<TRow, object> keyOf,
            Func<TRow, TRow, bool> differ)
            : this(familyOf)
        {
            _readRows = readRows;
            _keyOf = keyOf;
            _differ = differ;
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

            if (first) WatchMachine(true);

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

        private IReadOnlyDictionary<object, TRow> ReadMachine() =>
            _readRows().GroupBy(_keyOf).ToDictionary(g => g.Key, g => g.First());

        private void WatchMachine(bool on)
        {
            if (_readRows == null) return;

            if (on)
            {
                lock (_sync) _known = ReadMachine();
                MachineNetwork.Changed += HandleMachineChanged;
            }
            else
            {
                MachineNetwork.Changed -= HandleMachineChanged;
            }
        }

        /// <summary>
        /// Delivers what differs from the rows last read: Delete for rows gone, Add for new rows,
        /// Parameter for rows whose values changed.
        /// </summary>
        private void HandleMachineChanged()
        {
            IReadOnlyDictionary<object, TRow> before, after;
            lock (_sync)
            {
                before = _known;
                _known = after = ReadMachine();
            }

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
                else if (_differ(old, now.Value))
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

            if (last) WatchMachine(false);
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
