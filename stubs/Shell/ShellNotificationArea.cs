// Stand-in for the Windows shell's notification area behind Calnoren.Client.UI.Auxiliary.TrayNotificationArea:
// the taskbar's icon area, which the shell owns. An icon whose process ended without removing it
// (Shell_NotifyIcon NIM_DELETE in shell32.dll) stays there until the pointer passes over it, which a
// refresh does (FindWindowEx for the area's toolbars and WM_MOUSEMOVE over them, in user32.dll). This
// machine has no taskbar and no notification area, so no icon is left to clear.
namespace Calnoren.Client.UI.Auxiliary
{
    public static class ShellNotificationArea
    {
        public static void Refresh()
        {
        }
    }
}
