using Foundation.Common.Diagnostics;
using NLog;

namespace Calnoren.Client.Application
{
	public static class Diagnostics
	{
		/// <summary>Reports exceptions unhandled in the process through ExceptionPolicy.</summary>
		public static void SetUp()
		{
			ExceptionPolicy.Setup();
		}

		/// <summary>Stops the reporting and flushes the log.</summary>
		public static void TearDown()
		{
			ExceptionPolicy.Teardown();
			LogManager.Shutdown();
		}
	}
}
