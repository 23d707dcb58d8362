namespace Calnoren.Client.UI.Auxiliary
{
	/// <summary>The shell's notification area, where the client's icon is shown.</summary>
	public static class TrayNotificationArea
	{
		/// <summary>Clears the icons that ended processes left there, such as an earlier run's.</summary>
		public static void Refresh()
		{
			ShellNotificationArea.Refresh();
		}
	}
}
