/*
 * Builds the updater into a static field that scenario steps read, checks prerequisites and runs
 * it. Any error is printed using its inner message when one exists, and the program then waits for
 * Enter.
 */
using System;
using LandaLia.Prerequisites;

namespace LandaLia
{
	class Program
	{
		public static UpdaterCommandLine updater;

		static void Main(string[] args)
		{
			try
			{
				updater = new UpdaterCommandLine(args);
				Check.CheckPrerequisites();
				updater.Run();
			}
			catch (Exception exception)
			{
				ExtendedConsole.WriteLineError(exception.InnerException?.Message ?? exception.Message);
			}
			Console.ReadLine();
		}
	}
}
