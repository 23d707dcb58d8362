using System;

namespace Foundation.Common.Data.Persistence
{
    /// <summary>
    /// A node in a tree of stored values: values by key, and containers inside it by name. A key
    /// or name may be empty; a name may be a path ("a\b").
    /// </summary>
    public interface IDataContainer
    {
        /// <summary>Opens the container of that name inside this one, creating it if missing.</summary>
        IDataContainer Open(string name);

        /// <summary>As Open, but false where the store refuses.</summary>
        bool TryOpen(string name, out IDataContainer container);

        /// <summary>
        /// Reads a value kept in the store's own form (text, number, bytes, list of text), if there
        /// is one convertible to type.
        /// </summary>
        bool TryRead(string key, Type type, out object value);

        /// <summary>Writes a value in the store's own form; false for a type the store has no form for.</summary>
        bool TryWrite(string key, object value);

        /// <summary>Reads a value of any type written by TryWriteAny.</summary>
        bool TryReadAny<T>(string key, out T value);

        /// <summary>Writes a value of any type, as JSON text.</summary>
        bool TryWriteAny<T>(string key, T value);
    }
}
