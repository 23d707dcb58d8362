/*
 * Implements IFileSystem directly over the local disk. Timestamps come from System.IO.File in UTC,
 * and named alternate data streams are read as text through the Trinet NTFS extension methods on
 * FileInfo. Each stream read first checks that the stream exists, then opens it and reads it to
 * the end. An absent stream gives null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Foundation.Annotations;
using Trinet.Core.IO.Ntfs;

namespace Foundation.Common.IO
{
    public sealed class FileSystem : IFileSystem
    {
        public DateTimeOffset GetFileCreationTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            // The UTC DateTime converts implicitly to a DateTimeOffset with a zero offset, so
            // results do not depend on the machine's time zone.
            return File.GetCreationTimeUtc(filePath);
        }

        public DateTimeOffset GetFileLastAccessTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            return File.GetLastAccessTimeUtc(filePath);
        }

        public DateTimeOffset GetFileLastWriteTime(string filePath)
        {
            Check.NotNull(filePath, nameof(filePath));

            return File.GetLastWriteTimeUtc(filePath);
        }

        public string ReadAlternateDataStream(string filePath, string streamName)
        {
            Check.NotNull(filePath, nameof(filePath));
            Check.NotNull(streamName, nameof(streamName));

            // FileMode.Open requires the stream to already exist; this code never creates it. A file
            // without the stream, as most local files are, reads as null.
            if (!new FileInfo(filePath).AlternateDataStreamExists(streamName)) return null;
            AlternateDataStreamInfo stream = new FileInfo(filePath).GetAlternateDataStream(streamName, FileMode.Open);
            // The using block disposes the reader, and with it the opened stream, once the text
            // has been read and before the method returns.
            using (var streamReader = stream.OpenText())
            {
                return streamReader.ReadToEnd();
            }
        }

        public async Task<string> ReadAlternateDataStreamAsync(string filePath, string streamName)
        {
            Check.NotNull(filePath, nameof(filePath));
            Check.NotNull(streamName, nameof(streamName));

            // This is the same existence check as the synchronous version. Only the final read is
            // awaited, so the check and the opening of the stream still run synchronously.
            if (!new FileInfo(filePath).AlternateDataStreamExists(streamName)) return null;
            AlternateDataStreamInfo stream = new FileInfo(filePath).GetAlternateDataStream(streamName, FileMode.Open);
            using (var streamReader = stream.OpenText())
            {
                // The reader is disposed only after the awaited read completes.
                // ConfigureAwait(false) keeps that continuation off the caller's synchronization
                // context.
                return await streamReader.ReadToEndAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
}
