/*
 * Deletes registry subkeys under the local machine hive, in both the default and the 32-bit views,
 * when a chosen string value starts with "IPSDRV", ignoring case. Main opens each base key and
 * passes a parent path and value name to RemoveIpsdrvKeys, which checks each child of that path.
 * Every step runs through SafeExecute, so one failure is printed as a warning and the rest still
 * run.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Calnoren.Setup.RegCleaner
{
	internal class Program
	{
		/// <summary>
		/// Passing null as the nested path makes the value be read directly from each child key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void RemoveIpsdrvKeys(
		    RegistryKey parentKey,
		    string subKeyPath,
		    string valueName) => RemoveIpsdrvKeys(parentKey, subKeyPath, null, valueName);

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void RemoveIpsdrvKeys(
		    RegistryKey parentKey,
		    string subKeyPath,
		    string valueSubKeyPath,
		    string valueName)
		{
			SafeExecute(() =>
			{
				// The key is opened writable because DeleteSubKeyTree needs it; a missing path
				// just returns.
				using (var subKey = parentKey.OpenSubKey(subKeyPath, true)) {
					if (subKey == null) {
						return;
					}
					var subKeyNames = subKey.GetSubKeyNames();
					for (var index = 0; index < subKeyNames.Length; index++) {
						var name = subKeyNames[index];
						SafeExecute(() =>
						{
							// When a nested path is given, the value is read from
							// name\valueSubKeyPath, but the whole subkey name is deleted.
							var adobeKeyName = (string.IsNullOrEmpty(valueSubKeyPath)) ? 
								name : 
								name + @"\" + valueSubKeyPath;
							using (var adobeSubKey = subKey.OpenSubKey(adobeKeyName)) {
								// The cast yields null for a missing key, a missing value or a
								// non-string value, so all of those are skipped.
								var value = adobeSubKey?.GetValue(valueName) as string;

								if (value != null && 
									value.StartsWith("IPSDRV", StringComparison.OrdinalIgnoreCase)) {
									Console.WriteLine("I: Removing ({0}): {1}", subKey.Name, name);
									// Passing false means a child that is already gone raises no
									// exception.
									subKey.DeleteSubKeyTree(name, false);
								}							
							}
						});
					}
				}
			});
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void SafeExecute(Action action) {
			try {
				// Exceptions are printed with a "W:" prefix and never rethrown, so callers keep
				// going.
				action();
			}
			catch (Exception e) {
				Console.WriteLine(@"W: {0}", e);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void Main() {
			SafeExecute(() =>
			{
				using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
					RemoveIpsdrvKeys(localMachine, "UNREADABLE_88", "UNREADABLE_170");
					RemoveIpsdrvKeys(localMachine, "UNREADABLE_196", "UNREADABLE_270");
					RemoveIpsdrvKeys(localMachine, "UNREADABLE_296", "UNREADABLE_456", "UNREADABLE_170");
				}
			});
			SafeExecute(() =>
			{
				// Registry32 selects the 32-bit registry view, which on 64-bit Windows differs
				// from the default view.
				using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
					RemoveIpsdrvKeys(localMachine32, "UNREADABLE_494", "UNREADABLE_170");
				}
			});
		}
	} // Program
} // Calnoren.Setup.RegCleaner
