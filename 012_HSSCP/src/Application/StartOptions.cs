namespace Calnoren.Client.Application
{
	/// <summary>What the command line asks of this start. No option is known yet.</summary>
	public sealed class StartOptions
	{
	}

	public static class CommandLineParser
	{
		public static StartOptions Parse(string[] args)
		{
			return new StartOptions();
		}
	}

	public static class StartOptionsProcessor
	{
		/// <summary>Carries out the options that are a task of their own; true when the start ends there. None is yet.</summary>
		public static bool ProcessOptions(StartOptions options)
		{
			return false;
		}
	}
}
