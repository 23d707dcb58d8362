using System;
using System.Windows;

namespace Calnoren.Client.Application
{
	/// <summary>The client's WPF application: Run returns once RequestShutdown is called.</summary>
	public sealed class App : System.Windows.Application, IDisposable
	{
		public App(StartOptions options)
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}

		/// <summary>Ends Run; any thread may call it.</summary>
		public void RequestShutdown()
		{
			Dispatcher.BeginInvoke((Action)Shutdown);
		}

		/// <summary>Ends the UI thread's dispatcher where Run left it running (Run threw).</summary>
		public void Dispose()
		{
			if (!Dispatcher.HasShutdownStarted)
			{
				Dispatcher.InvokeShutdown();
			}
		}
	}
}
