using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.RegCleaner
{
	public class RegCleanerTests
	{
		// Mono keeps HKLM as <MONO_REGISTRY_PATH>/LocalMachine/<lower-case key>/values.xml; the
		// 32-bit view is the same tree there. The real program runs in a child mono on that tree.
		[Fact]
		public void RemovesKeysWhoseValueStartsWithIpsdrvAndKeepsTheRest()
		{
			var root = Path.Combine(Path.GetTempPath(), "regcleaner-" + Guid.NewGuid().ToString("N"));
			var lm = Path.Combine(root, "LocalMachine");
			try {
				Key(lm, @"UNREADABLE_88\Drv", "UNREADABLE_170", "string", "IPSDRV 1.2");
				Key(lm, @"UNREADABLE_88\Other", "UNREADABLE_170", "string", "Other driver");
				Key(lm, @"UNREADABLE_88\Odd", "UNREADABLE_170", "int", "7");
				Key(lm, @"UNREADABLE_196\Drv", "UNREADABLE_270", "string", "ipsdrv");
				Key(lm, @"UNREADABLE_296\Drv\UNREADABLE_456", "UNREADABLE_170", "string", "IPSDRV");
				Key(lm, @"UNREADABLE_296\Flat", "UNREADABLE_170", "string", "IPSDRV");
				Key(lm, @"UNREADABLE_494\Drv", "UNREADABLE_170", "string", "IPSDRV");

				var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calnoren.Setup.RegCleaner.exe") + "\"") {
					UseShellExecute = false, RedirectStandardOutput = true,
				};
				start.EnvironmentVariables["MONO_REGISTRY_PATH"] = root;
				string output;
				using (var process = Process.Start(start)) {
					output = process.StandardOutput.ReadToEnd();
					Assert.True(process.WaitForExit(60000));
				}

				// Mono reports key names in lower case: one removal each from 88, 196, 296 and 494.
				Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("I: Removing")));
				Assert.DoesNotContain("W:", output);
				var left = Directory.GetDirectories(lm, "*", SearchOption.AllDirectories)
					.Select(d => d.Substring(lm.Length + 1).Replace('/', '\\')).OrderBy(d => d, StringComparer.Ordinal);
				Assert.Equal(new[] {
					"unreadable_196", "unreadable_296", @"unreadable_296\flat", "unreadable_494",
					"unreadable_88", @"unreadable_88\odd", @"unreadable_88\other",
				}, left);
			}
			finally {
				if (Directory.Exists(root)) Directory.Delete(root, true);
			}
		}

		static void Key(string lm, string path, string name, string type, string data)
		{
			var dir = Path.Combine(lm, path.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "values.xml"),
				$"<values><value name=\"{name}\" type=\"{type}\">{data}</value></values>");
		}
	}
}
