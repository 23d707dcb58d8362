using System.IO;
using Microsoft.Win32;

namespace Calnoren.Client.UI.Auxiliary
{
	/// <summary>
	/// The web-browser control's features for this program: the control reads each from the current
	/// user's FeatureControl key, a DWORD named by the program's file name.
	/// </summary>
	public static class WebBrowserControl
	{
		private const string FeatureControl = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\";
		private static readonly string ProgramName = Path.GetFileName(typeof(WebBrowserControl).Assembly.Location);

		/// <param name="currentUser">The current user's registry root; Registry.CurrentUser when null.</param>
		public static void EnablePopupManagement(bool enable, RegistryKey currentUser = null)
		{
			SetFeature(currentUser, "FEATURE_WEBOC_POPUPMANAGEMENT", enable ? 1 : 0);
		}

		/// <summary>On, pages show in the newest engine's standards mode (11001) instead of the control's default (7000).</summary>
		public static void SetEmulationMode(bool enable, RegistryKey currentUser = null)
		{
			SetFeature(currentUser, "FEATURE_BROWSER_EMULATION", enable ? 11001 : 7000);
		}

		private static void SetFeature(RegistryKey currentUser, string feature, int value)
		{
			using (var key = (currentUser ?? Registry.CurrentUser).CreateSubKey(FeatureControl + feature))
			{
				key.SetValue(ProgramName, value, RegistryValueKind.DWord);
			}
		}
	}
}
