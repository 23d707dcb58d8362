// Stand-ins for the Windows COM plumbing part 010 calls, in the namespace it imports:
// - OleAutomation.GetRunningObject: the running object table lookup by item name (CreateItemMoniker +
//   IRunningObjectTable::GetObject in ole32.dll). The table here lives in this process only (no COM
//   server can register across processes here); RegisterRunningObject is the server's side of it
//   (IRunningObjectTable::Register).
// - IOleMarshaller: the registrar of proxy/stub marshalling for interfaces (CoRegisterPSClsid).
// - ActivationContext: the registration-free COM activation context (CreateActCtx, ActivateActCtx,
//   DeactivateActCtx in kernel32.dll) made from a manifest, with a type library as its resource or
//   without; activation here keeps the per-thread stack of active contexts, as Windows does, and
//   nothing else.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation.Common;

namespace Foundation.Common.Interop
{
    public static class OleAutomation
    {
        private static readonly ConcurrentDictionary<string, object> RunningObjects = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The object registered under the item name; InvalidOperationException over MK_E_UNAVAILABLE when none is.</summary>
        public static object GetRunningObject(string itemName)
        {
            if (itemName != null && RunningObjects.TryGetValue(itemName, out var value))
            {
                return value;
            }

            throw new InvalidOperationException($"No object is registered as '{itemName}' in the running object table.",
                new COMException("Operation unavailable", HRESULT.MK_E_UNAVAILABLE.Value));
        }

        /// <summary>Registers the object under the item name until the result is disposed.</summary>
        internal static IDisposable RegisterRunningObject(string itemName, object value)
        {
            if (!RunningObjects.TryAdd(itemName ?? throw new ArgumentNullException(nameof(itemName)), value ?? throw new ArgumentNullException(nameof(value))))
            {
                throw new COMException("The item name is already registered.", unchecked((int) 0x000401E7)); // MK_S_MONIKERALREADYREGISTERED
            }

            return Disposable.Create(() => RunningObjects.TryRemove(itemName, out _));
        }
    }

    public interface IOleMarshaller
    {
        /// <summary>Makes the interface marshallable between apartments and processes.</summary>
        void Register(Type interfaceType);
    }

    public sealed class ActivationContext
    {
        [ThreadStatic] private static Stack<ActivationContext> t_active;

        private ActivationContext()
        {
        }

        /// <summary>A context from the manifest, carrying the type library besides it when one is given.</summary>
        public static ActivationContext Create(string manifestPath, string typeLibraryPath = null) =>
            manifestPath != null ? new ActivationContext() : throw new ArgumentNullException(nameof(manifestPath));

        /// <summary>Makes this the thread's active context until the result is disposed, on the same thread.</summary>
        public IDisposable Activate()
        {
            var stack = t_active ?? (t_active = new Stack<ActivationContext>());
            stack.Push(this);
            return Disposable.Create(() =>
            {
                if (t_active == null || t_active.Count == 0 || !ReferenceEquals(t_active.Peek(), this))
                {
                    throw new InvalidOperationException("The activation context is not the thread's active one."); // ERROR_SXS_EARLY_DEACTIVATION
                }

                t_active.Pop();
            });
        }
    }
}
