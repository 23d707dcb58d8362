using System;
using System.Collections.Generic;
using Foundation.Annotations;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// An exception with named details about where it happened. Handed to
    /// ExceptionPolicy.ReportException it becomes the exception, the details in its Data.
    /// </summary>
    public sealed class ExceptionInfo
    {
        private readonly Dictionary<string, object> _details = new Dictionary<string, object>(StringComparer.Ordinal);

        public ExceptionInfo([NotNull] Exception exception)
        {
            Exception = Check.NotNull(exception, nameof(exception));
        }

        public Exception Exception { get; }

        public string Message => Exception.Message;

        public string StackTrace => Exception.StackTrace;

        /// <summary>The details previewers and reporters added.</summary>
        public IReadOnlyDictionary<string, object> Details => _details;

        public object this[[NotNull] string key]
        {
            get => _details.TryGetValue(key, out var value) ? value : null;
            set => _details[Check.NotEmpty(key, nameof(key))] = value;
        }

        public static implicit operator Exception(ExceptionInfo info)
        {
            foreach (var detail in Check.NotNull(info, nameof(info))._details)
            {
                info.Exception.Data[detail.Key] = detail.Value?.ToString();
            }

            return info.Exception;
        }
    }
}
