// Stand-in for the web application's workspace console: prints the -key=value arguments it got
// and the loadFromRemoteSources value of the config beside it. An argument without a value fails
// the run: the message goes to standard error and to a log file in the logPath folder, exit code 1.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace WorkspaceConsole
{
	static class Program
	{
		static int Main(string[] args)
		{
			Console.WriteLine("Workspace console arguments:");
			foreach (var arg in args)
			{
				Console.WriteLine("\t" + arg);
			}
			var config = new XmlDocument();
			config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			var enabled = config.SelectSingleNode("configuration/runtime/loadFromRemoteSources/@enabled")?.Value;
			Console.WriteLine("loadFromRemoteSources: " + (enabled ?? "<not set>"));
			var withoutValue = args.Where(arg => !arg.Contains('=')).ToArray();
			if (withoutValue.Length == 0)
			{
				return 0;
			}
			var message = "Arguments without a value: " + string.Join(", ", withoutValue);
			Console.Error.WriteLine(message);
			var logPath = args.FirstOrDefault(arg => arg.StartsWith("-logPath="))?.Substring("-logPath=".Length);
			if (!string.IsNullOrEmpty(logPath))
			{
				Directory.CreateDirectory(logPath);
				File.AppendAllText(Path.Combine(logPath, "WorkspaceConsole.log"), message + Environment.NewLine);
			}
			return 1;
		}
	}
}
