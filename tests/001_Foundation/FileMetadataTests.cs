using System;
using System.IO;
using System.Threading.Tasks;
using Foundation.Common.IO;
using Xunit;

namespace Tests.Foundation001
{
	public class FileMetadataTests
	{
		// Alternate data streams need NTFS and kernel32, so callers inject the stream content.
		sealed class StreamFileSystem : IFileSystem
		{
			public string Content, AskedStream;
			public DateTimeOffset GetFileCreationTime(string p) => throw new NotSupportedException();
			public DateTimeOffset GetFileLastAccessTime(string p) => throw new NotSupportedException();
			public DateTimeOffset GetFileLastWriteTime(string p) => throw new NotSupportedException();
			public string ReadAlternateDataStream(string p, string s) { AskedStream = s; return Content; }
			public Task<string> ReadAlternateDataStreamAsync(string p, string s) => Task.FromResult(ReadAlternateDataStream(p, s));
		}

		[Fact]
		public async Task ReadsZoneIdentifierFromTheStream()
		{
			var fs = new StreamFileSystem { Content = "[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://a.example/\r\nHostUrl=https://a.example/f.exe\r\n" };
			var provider = new FileMetadataProvider(fs);
			var zone = provider.GetFileZoneIdentifierMetadata("f.exe");
			Assert.Equal("Zone.Identifier", fs.AskedStream);
			Assert.Equal((3, "https://a.example/", "https://a.example/f.exe"), (zone.ZoneId.Value, zone.Referrer, zone.Host));
			Assert.Equal(3, (await provider.GetFileZoneIdentifierMetadataAsync("f.exe")).ZoneId);
			fs.Content = "";
			Assert.Null(provider.GetFileZoneIdentifierMetadata("f.exe"));
			Assert.Throws<ArgumentNullException>(() => provider.GetFileZoneIdentifierMetadata(null));

			var partial = FileZoneIdentifierMetadata.ExtractFrom("[ZoneTransfer]\nzoneid=4\n");
			Assert.Equal((4, null, null), (partial.ZoneId, partial.Referrer, partial.Host));
		}

		[Fact]
		public void ReadsFileTimesAsUtc()
		{
			var provider = new FileMetadataProvider(new FileSystem());
			var path = Path.GetTempFileName();
			try
			{
				var written = new DateTime(2019, 3, 4, 5, 6, 7, DateTimeKind.Utc);
				File.SetLastWriteTimeUtc(path, written);
				File.SetLastAccessTimeUtc(path, written.AddDays(1));
				Assert.Equal(new DateTimeOffset(written), provider.GetFileLastWriteTime(path));
				Assert.Equal(new DateTimeOffset(written.AddDays(1)), provider.GetFileLastAccessTime(path));
				Assert.Equal(File.GetCreationTimeUtc(path), provider.GetFileCreationTime(path).UtcDateTime);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
