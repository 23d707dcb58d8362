using System;
using System.IO;
using System.Threading;
using Calnoren.Client.UI.Auxiliary;
using Foundation.Common.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests.Client
{
	public class ClientStartTests
	{
		// The current user's root is a key of the emulated HKLM (under MONO_REGISTRY_PATH), so the
		// user's own store (~/.mono/registry) is not touched.
		[Fact]
		public void BrowserFeaturesAreWrittenForThisProgram()
		{
			var name = "client-tests-" + Guid.NewGuid().ToString("N");
			try {
				using (var user = Registry.LocalMachine.CreateSubKey(name)) {
					WebBrowserControl.EnablePopupManagement(false, user);
					WebBrowserControl.SetEmulationMode(true, user);
					var features = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\";
					Assert.Equal(0, user.OpenSubKey(features + "FEATURE_WEBOC_POPUPMANAGEMENT").GetValue("HSSCP.exe"));
					Assert.Equal(11001, user.OpenSubKey(features + "FEATURE_BROWSER_EMULATION").GetValue("HSSCP.exe"));
				}
			}
			finally {
				Registry.LocalMachine.DeleteSubKeyTree(name, false);
			}
		}

		[Fact]
		public void ANotificationRaisedUnderANameReachesItsHandler()
		{
			var name = "client-tests-" + Guid.NewGuid().ToString("N");
			try {
				using (var reached = new ManualResetEventSlim())
				using (var handling = new AppNotify(name))
				using (var raising = new AppNotify(name)) {
					handling.RegisterNotificationHandler(reached.Set);
					raising.NotifyAll();
					Assert.True(reached.Wait(TimeSpan.FromSeconds(10)));
				}
			}
			finally {
				File.Delete(Path.Combine(Path.GetTempPath(), name + ".notify"));
			}
		}
	}
}
