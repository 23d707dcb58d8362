using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Security.Instance;
using Foundation.Installer.Common;
using Microsoft.Win32;
using Xunit;

namespace Tests.Foundation001
{
	// One class, so the tests on the debug file and on HKLM never run in parallel.
	public class InstanceIdTests
	{
		sealed class Fixed : IValueProvider<byte>
		{
			public Fixed(byte value) => Value = value;
			public byte Value { get; }
		}

		[Fact]
		public void IdIsPrefixAndStableHexThatDependsOnTheVersion()
		{
			var id = InstanceIdFactory.CreateValueProvider("P-", new Fixed(1), false).Value;
			Assert.Matches(new Regex("^P-[0-9A-F]{32}$"), id);
			Assert.Equal(id, InstanceIdFactory.CreateValueProvider("P-", new Fixed(1), false).Value);
			Assert.NotEqual(id, InstanceIdFactory.CreateValueProvider("P-", new Fixed(2), false).Value);
		}

		[Fact]
		public void DebugFileOverridesTheLastTwoDigits()
		{
			// Temp at the root of the system drive: "/Temp" on Mono.
			var file = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Temp", "hash-info-dbg.cfg");
			var dir = Path.GetDirectoryName(file);
			var madeDir = !Directory.Exists(dir);
			Assert.False(File.Exists(file), file + " exists already");
			var plain = InstanceIdFactory.CreateValueProvider("P-", new Fixed(3), false).Value;
			try
			{
				Directory.CreateDirectory(dir);
				File.WriteAllText(file, "5\nignored\n");
				var debug = InstanceIdFactory.CreateValueProvider("P-", new Fixed(3), true);
				Assert.Equal(plain.Substring(0, plain.Length - 2) + "05", debug.Value);
				// The provider watches the file: a hex token replaces the digits and raises ValueChanged.
				var changed = new TaskCompletionSource<string>();
				((IValueChangedProvider<string>)debug).ValueChanged += (s, e) => { if (e.Value.EndsWith("FF")) changed.TrySetResult(e.Value); };
				File.WriteAllText(file, "ff");
				Assert.True(changed.Task.Wait(10000), "no ValueChanged ending in FF");
				Assert.Equal(plain.Substring(0, plain.Length - 2) + "FF", debug.Value);
				((IDisposable)debug).Dispose();
				File.Delete(file);
				Assert.Equal(plain, InstanceIdFactory.CreateValueProvider("P-", new Fixed(3), true).Value);
			}
			finally
			{
				File.Delete(file);
				if (madeDir) Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void VersionComesFromHklmClampedToOneToFour()
		{
			// A unique key at the root of HKLM: nothing else of the machine's emulated registry is touched.
			var subkey = "TestsFoundation001-" + Guid.NewGuid().ToString("N");
			var provider = InstanceIdVersionProviderFactory.Create(subkey, "Ver");
			Assert.Equal(4, provider.Value);
			using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			try
			{
				using (var key = hklm.CreateSubKey(subkey))
				{
					Assert.Equal(1, provider.Value); // value missing under the subkey
					foreach (var (stored, read) in new[] { (0, 1), (9, 4), (2, 2) })
					{
						key.SetValue("Ver", stored);
						Assert.Equal(read, provider.Value);
					}
				}
			}
			finally
			{
				hklm.DeleteSubKeyTree(subkey, false);
			}
		}
	}
}
