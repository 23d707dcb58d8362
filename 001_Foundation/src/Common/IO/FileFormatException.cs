using System;

namespace Foundation.Common.IO
{
    /// <summary>A document, e.g. a server's answer, that does not have the expected form.</summary>
    public sealed class FileFormatException : FormatException
    {
        public FileFormatException(Uri sourceUri, string message) : base(message)
        {
            SourceUri = sourceUri;
        }

        public Uri SourceUri { get; }
    }
}
