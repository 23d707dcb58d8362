using System;
using System.Runtime.InteropServices;

namespace Foundation.Common.Interop
{
    /// <summary>
    /// COM status codes (winerror.h), with HRESULT_FROM_WIN32 and the exception a code maps to.
    /// </summary>
    public readonly struct HRESULT : IEquatable<HRESULT>
    {
        public static readonly HRESULT E_NOINTERFACE = new HRESULT(unchecked((int) 0x80004002));
        public static readonly HRESULT MK_E_UNAVAILABLE = new HRESULT(unchecked((int) 0x800401E3));
        public static readonly HRESULT RPC_E_DISCONNECTED = new HRESULT(unchecked((int) 0x80010108));

        public HRESULT(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool Failed => Value < 0;

        public int Facility => (Value >> 16) & 0x1FFF;

        /// <summary>HRESULT_FROM_WIN32.</summary>
        public static implicit operator HRESULT(Win32Error error) =>
            new HRESULT((int) error <= 0 ? (int) error : unchecked((int) (((uint) error & 0xFFFF) | (7u << 16) | 0x80000000)));

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

        public static bool operator !=(HRESULT left, HRESULT right) => left.Value != right.Value;

        /// <summary>The exception the code maps to (Marshal.GetExceptionForHR); null for a success code.</summary>
        public Exception GetException() => Failed ? Marshal.GetExceptionForHR(Value) ?? new COMException(null, Value) : null;

        public bool Equals(HRESULT other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HRESULT other && Equals(other);

        public override int GetHashCode() => Value;

        public override string ToString() => "0x" + Value.ToString("X8");
    }
}
