using System;
using System.IO;
using Foundation.Common.Data.Persistence.Registry;
using Microsoft.Win32;
using Xunit;

namespace Tests.Foundation001
{
	public class RegistryDataContainerTests
	{
		[Fact]
		public void AWriteIsInMonosStoreFileWhenItReturns()
		{
			const string key = @"SOFTWARE\CalnorenTests\WriteThrough";
			Registry.LocalMachine.DeleteSubKeyTree(key, false);
			try
			{
				using (var container = new RegistryDataContainerFactory().Open(key))
				{
					Assert.True(container.TryWrite("Running", true));

					// Mono keeps HKLM under MONO_REGISTRY_PATH, a key's values in its folder's values.xml, with lower-case names.
					var file = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", "software", "calnorentests", "writethrough", "values.xml");
					Assert.Contains("name=\"Running\"", File.ReadAllText(file));
				}
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
			}
		}
	}
}
