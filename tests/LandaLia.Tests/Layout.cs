using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace LandaLia.Tests
{
	/// <summary>
	/// A temporary folder with a web root, the workspace console stand-in three levels below it, a
	/// copy of the registry stand-in and the Redis folder; runs LandaLia.exe there as a user would.
	/// </summary>
	public sealed class Layout : IDisposable
	{
		public const string MsSqlEngine = "Terrasoft.DB.MSSql.MSSqlEngine, Terrasoft.DB.MSSql";
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Root = Path.Combine(Path.GetTempPath(), "landalia-" + Guid.NewGuid().ToString("N"));

		public Layout(string connectionString = "Data Source=unused", string engineType = "Oracle")
		{
			Directory.CreateDirectory(ConsoleDirectory);
			File.Copy(Path.Combine(Bin, "Terrasoft.Tools.WorkspaceConsole.exe"), Path.Combine(ConsoleDirectory, "Terrasoft.Tools.WorkspaceConsole.exe"));
			File.WriteAllText(ConfigPath, string.Format(@"<configuration>
  <terrasoft><db><general connectionStringName=""db"" engineType=""{0}"" /></db></terrasoft>
  <connectionStrings><add name=""db"" connectionString=""{1}"" /></connectionStrings>
  <runtime />
</configuration>", engineType, connectionString));
			Shell("cp", "-r", Path.Combine(Bin, "registry"), Registry);
			// File.Exists sees the folder name with backslashes; Mono starts the process by the
			// path with them turned into slashes.
			Directory.CreateDirectory(Path.Combine(Root, "C:/Program Files/Redis"));
			Shell("ln", "-s", "/usr/bin/redis-server", Path.Combine(Root, "C:/Program Files/Redis/redis-server.exe"));
			Shell("ln", "-s", "C:/Program Files/Redis", Path.Combine(Root, @"C:\Program Files\Redis"));
		}

		public string WebRoot => Path.Combine(Root, "site");
		public string ConsoleDirectory => Path.Combine(WebRoot, "WebApp", "DesktopBin", "WorkspaceConsole");
		public string ConfigPath => Path.Combine(ConsoleDirectory, "Terrasoft.Tools.WorkspaceConsole.exe.config");
		public string LogDirectory => Path.Combine(ConsoleDirectory, "Log");
		public string Registry => Path.Combine(Root, "registry");

		public string WriteFile(string name, string text)
		{
			var path = Path.Combine(Root, name);
			File.WriteAllText(path, text);
			return path;
		}

		public string[] LogFiles(string pattern) => Directory.GetFiles(LogDirectory, pattern);

		/// <summary>
		/// Runs the scenario (JSON, single quotes allowed) with this layout's config and returns
		/// what the program printed: standard output, then standard error.
		/// </summary>
		public string Run(string scenario) =>
			RunLandaLia("/wcConfigPath=" + ConfigPath, "/updateScenarioPath=" + WriteFile("UpdateScenario.json", scenario));

		public string RunLandaLia(params string[] arguments)
		{
			var startInfo = new ProcessStartInfo("mono", Quote(new[] { Path.Combine(Bin, "LandaLia.exe") }.Concat(arguments)))
			{
				UseShellExecute = false,
				WorkingDirectory = Root,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			using (var process = Process.Start(startInfo))
			{
				process.StandardInput.Close();
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output + error.Result;
			}
		}

		public static string Quote(params object[] arguments) => Quote(arguments.Select(Convert.ToString));

		private static string Quote(System.Collections.Generic.IEnumerable<string> arguments) =>
			string.Join(" ", arguments.Select(argument => "\"" + argument + "\""));

		public static void Shell(string fileName, params object[] arguments)
		{
			using (var process = Process.Start(new ProcessStartInfo(fileName, Quote(arguments)) { UseShellExecute = false }))
			{
				process.WaitForExit();
			}
		}

		public void Dispose() => Shell("rm", "-rf", Root);
	}

	/// <summary>
	/// The SQL Server stand-in on a free loopback port, over a SQLite file in the layout.
	/// </summary>
	public sealed class SqlServerStandIn : IDisposable
	{
		private readonly Process _process;

		public SqlServerStandIn(string database, string productMajorVersion, string productLevel)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			_process = Process.Start(new ProcessStartInfo("mono", Layout.Quote(Path.Combine(Layout.Bin, "SqlServerStandIn.exe"), port, database, productMajorVersion, productLevel))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
			_process.StandardOutput.ReadLine();
			ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=app;User Id=sa;Password=standin", port);
		}

		public string ConnectionString { get; }

		public void Dispose()
		{
			_process.Kill();
			_process.Dispose();
		}
	}
}
