using System;
using System.Threading.Tasks;

namespace Foundation.Common.IO
{
    public interface IFileSystem
    {
        DateTimeOffset GetFileCreationTime(string filePath);

        DateTimeOffset GetFileLastAccessTime(string filePath);

        DateTimeOffset GetFileLastWriteTime(string filePath);

        string ReadAlternateDataStream(string filePath, string streamName);

        Task<string> ReadAlternateDataStreamAsync(string filePath, string streamName);
    }

    public interface IFileMetadataProvider
    {
        DateTimeOffset GetFileCreationTime(string filePath);

        DateTimeOffset GetFileLastAccessTime(string filePath);

        DateTimeOffset GetFileLastWriteTime(string filePath);

        FileZoneIdentifierMetadata GetFileZoneIdentifierMetadata(string filePath);

        Task<FileZoneIdentifierMetadata> GetFileZoneIdentifierMetadataAsync(string filePath);
    }
}
