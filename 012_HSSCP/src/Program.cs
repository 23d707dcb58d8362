/*
 * Starts the desktop application: registers logging wrappers, sets up diagnostics, parses the
 * command line, and returns early if the options processor handled them. Otherwise it refreshes
 * the tray, configures the embedded browser and runs the app only when this process creates the
 * named mutex. A process that finds the mutex already held sends an AppNotify notification and
 * returns. Diagnostics are torn down after the app returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using NLog;
using Foundation.Common.Extensions;
using Calnoren.Client.Application;
using Calnoren.Client.UI.Auxiliary;
using Foundation.Common.Threading;
using Foundation.Common.Diagnostics;

namespace HSSCP
{
	internal static class Program
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		[STAThread]
		public static void Main(string[] args)
		{
			Logging.RegisterCustomWrappers();
			GlobalDiagnosticsContext.Set("name", typeof(Program).Assembly.GetProductName());
			Diagnostics.SetUp();
			StartOptions options = CommandLineParser.Parse(args);
			// A true result means the options were fully handled, so the method returns before any
			// UI or mutex work.
			if (StartOptionsProcessor.ProcessOptions(options))
			{
				return;
			}
			TrayNotificationArea.Refresh();
			DisableBrowserPopupManagement();
			SetBrowserEmulationMode();
			RunSingleInstance(options);
			Diagnostics.TearDown();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RunSingleInstance(StartOptions options)
		{
			Logger.Trace("in");
			try
			{
				bool createdNew;
				// createdNew is false when another process already created this mutex; the using
				// keeps the mutex held until RunApplication returns.
				using (new Mutex(true, MutexName, out createdNew))
				{
					if (!createdNew)
					{
						Logger.Trace("Ran by another process", "in");
						using (var notify = new AppNotify("app"))
						{
							notify.NotifyAll();
						}
						return;
					}
					RunApplication(options);
					return;
				}
			}
			catch (WaitHandleCannotBeOpenedException ex)
			{
				Logger.Error(ex, "Failed to acquire mutex: {0}", "in");
				return;
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RunApplication(StartOptions options)
		{
			try
			{
				using (App app = new App(options))
				{
					using (var notify = new AppNotify("._app"))
					{
						// Lets a notification on this channel ask the running app to shut down.
						notify.RegisterNotificationHandler(app.RequestShutdown);
						app.Run();
						return;
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception escaping the app is logged and reported, not rethrown, so Main
				// still reaches TearDown.
				Logger.Error(ex, "Unhandled exception caught in MainApp.");
				ExceptionPolicy.ReportException(ex);
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void DisableBrowserPopupManagement()
		{
			try
			{
				WebBrowserControl.EnablePopupManagement(false);
			}
			catch (SystemException ex)
			{
				// Reported but not rethrown, so startup continues.
				ExceptionPolicy.ReportException(ex);
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void SetBrowserEmulationMode()
		{
			try
			{
				WebBrowserControl.SetEmulationMode(true);
			}
			catch (SystemException ex)
			{
				// Only logged; startup continues with whatever mode was already set.
				Logger.Error(ex, "Failed to set webbrowser emulation mode.");
				return;
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static Program()
		{
			MutexName = Guid.Parse("appName").ToString("N");
			Logger = LogManager.GetCurrentClassLogger();
		}

		
		/// <summary>
		/// Name of the mutex that RunSingleInstance holds while the app runs.
		/// </summary>
		private static readonly string MutexName;
		private static readonly ILogger Logger;
	}
}
