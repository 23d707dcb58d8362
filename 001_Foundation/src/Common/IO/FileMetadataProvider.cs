/*
 * Reads a file's timestamps and its Zone.Identifier alternate data stream through an injected
 * IFileSystem. The timestamp methods check the path and pass the call straight through. The zone
 * methods read the stream's text and hand it to FileZoneIdentifierMetadata.ExtractFrom for
 * parsing. The sync and async zone methods follow the same steps.
 */
using System;
using Foundation.Common;
using Foundation.Common.IO;
using Foundation.Annotations;
using System.Threading.Tasks;

namespace Foundation.Common.IO
{
    public sealed class FileMetadataProvider : IFileMetadataProvider
    {
        /// <summary>
        /// Both zone methods read the stream named by this one constant.
        /// </summary>
        private const string StreamNameZoneIdentifier = "Zone.Identifier";

        private readonly IFileSystem _fileSystem;

        public FileMetadataProvider(IFileSystem fileSystem)
        {
            Check.NotNull(fileSystem, nameof(fileSystem));
            _fileSystem = fileSystem;
        }

        public DateTimeOffset GetFileCreationTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            return _fileSystem.GetFileCreationTime(filePath);
        }

        public DateTimeOffset GetFileLastAccessTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            return _fileSystem.GetFileLastAccessTime(filePath);
        }

        public DateTimeOffset GetFileLastWriteTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            return _fileSystem.GetFileLastWriteTime(filePath);
        }

        public FileZoneIdentifierMetadata GetFileZoneIdentifierMetadata(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            string zoneIdentifierContent = _fileSystem.ReadAlternateDataStream(filePath, StreamNameZoneIdentifier);
            // A missing or empty stream yields null instead of a metadata object. So null means
            // there is no zone data at all, while a stream with no recognised keys still gives an
            // object whose properties are all null.
            if (String.IsNullOrEmpty(zoneIdentifierContent))
            {
                return null;
            }

            return FileZoneIdentifierMetadata.ExtractFrom(zoneIdentifierContent);
        }

        public async Task<FileZoneIdentifierMetadata> GetFileZoneIdentifierMetadataAsync(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            // ConfigureAwait(false) lets the parsing after the read continue without returning to
            // the caller's synchronization context.
            string zoneIdentifierContent = await _fileSystem.ReadAlternateDataStreamAsync(filePath, StreamNameZoneIdentifier).ConfigureAwait(continueOnCapturedContext: false);
            if (String.IsNullOrEmpty(zoneIdentifierContent))
            {
                return null;
            }

            return FileZoneIdentifierMetadata.ExtractFrom(zoneIdentifierContent);
        }
    }
}
