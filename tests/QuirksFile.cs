using System;
using System.IO;
using Foundation.Common;
using Foundation.Common.Debugging;

namespace Tests
{
    /// <summary>
    /// Points Quirks at a JSON file of the test's own until disposed. Tests that use it belong to the
    /// collection "Quirks", so no two of them set it at once.
    /// </summary>
    public static class QuirksFile
    {
        public static IDisposable Set(string json)
        {
            var path = Path.Combine(Path.GetTempPath(), $"quirks-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, json);
            var previous = Environment.GetEnvironmentVariable(Quirks.FileVariable);
            Environment.SetEnvironmentVariable(Quirks.FileVariable, path);
            return Disposable.Create(() =>
            {
                Environment.SetEnvironmentVariable(Quirks.FileVariable, previous);
                File.Delete(path);
            });
        }
    }
}
