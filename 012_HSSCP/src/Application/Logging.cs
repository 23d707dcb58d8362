using NLog;

namespace Calnoren.Client.Application
{
	public static class Logging
	{
		/// <summary>Makes the NLog targets, wrappers and layout renderers the client's assembly defines known to its configuration.</summary>
		public static void RegisterCustomWrappers()
		{
			LogManager.Setup().SetupExtensions(extensions => extensions.RegisterAssembly(typeof(Logging).Assembly));
		}
	}
}
