/*
 * Runs the workspace console executable with arguments built from the step's parameters. The
 * constructor resolves the source path and fills defaults for the log path, destination path and
 * auto exit. Execute builds the command line, turns on loadFromRemoteSources in the console's
 * config file for the duration of the run, waits for the process and maps its exit code to
 * success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace LandaLia
{
	class ScenarioStepWorkspaceConsole : ScenarioStep
	{
		/// <summary>
		/// Install-data failures (-2) count as success by default, while SQL script failures (-3)
		/// do not.
		/// </summary>
		private bool _skipInstallSqlScriptErrors;
		private bool _skipInstallDataErrors = true;

		private enum ExitCode
		{
			General = 0,
			InstallData = -2,
			InstallSqlScript = -3
		}

		public ScenarioStepWorkspaceConsole(JToken jsonBody, Dictionary<string, string> macros) : base(jsonBody, macros)
		{
			CheckWConsolePath();
			FixSourcePathParameter();
			// FixParameter keeps any value the scenario already gave.
			FixParameter(@"logPath", Program.updater.DefaultLogDirectory);
			FixParameter(@"destinationPath", Program.updater.DefaultDestinationDirectory);
			FixParameter(@"autoExit", @"true");
		}

		private string GetArguments()
		{
			var parameters = new System.Text.StringBuilder();
			// Each entry becomes "-key=value", quoted when the value holds a space, and an empty
			// value leaves just "-key". For example, logPath "C:\My Logs" and autoExit "true" give
			// -logPath="C:\My Logs" -autoExit=true.
			foreach (var parameter in Parameters)
			{
				parameters.Append('-')
					.Append(parameter.Key);
				if (!string.IsNullOrWhiteSpace(parameter.Value))
				{
					parameters.Append('=');
					if (parameter.Value.Contains(' '))
					{
						parameters.Append('"')
							.Append(parameter.Value)
							.Append('"');
					}
					else
					{
						parameters.Append(parameter.Value);
					}
				}
				parameters.Append(' ');
			}
			return parameters.ToString().Trim();
		}

		private void FixParameter(string key, string value)
		{
			if (!Parameters.ContainsKey(key))
			{
				Parameters[key] = value;
			}
		}

		private void FixSourcePathParameter()
		{
			if (!Parameters.ContainsKey(@"sourcePath"))
			{
				return;
			}
			var pkgPath = Program.updater.PkgPath;
			var dirsToSearch = new[] {
				Parameters[@"sourcePath"],
				Path.Combine(pkgPath, @"Packages"),
				Path.Combine(pkgPath, @"Pkg")
			};
			// The first existing folder wins among the given path, PkgPath\Packages and
			// PkgPath\Pkg. If none exists the value becomes null and is passed as a bare
			// "-sourcePath".
			Parameters[@"sourcePath"] = Array.Find(dirsToSearch, Directory.Exists);
		}

		private bool ExecuteWorkspaceConsole(string arguments)
		{
			var success = false;
			// The earlier value is restored after the run. It is null if the element was absent,
			// and restoring null removes the element again.
			var prevLoadingSetting = GetLoadFromRemoteSources();
			SetLoadFromRemoteSources(@"true");
			try
			{
				using (var wcProcess = new Process
				{
					StartInfo =
					{
						FileName = Program.updater.WConsolePath,
						Arguments = arguments,
						UseShellExecute = false,
						RedirectStandardOutput = false
					}
				})
				{
					wcProcess.Start();
					// Waits without a timeout.
					wcProcess.WaitForExit();
					// Any integer casts to the enum. Codes other than the three listed fail
					// CheckExitCode.
					var exitCode = (ExitCode)wcProcess.ExitCode;
					success = CheckExitCode(exitCode);
				}
			}
			catch (Exception e)
			{
				LogError(e.Message);
			}
			// Runs after the catch as well, so the config is restored even when the process fails
			// to start.
			SetLoadFromRemoteSources(prevLoadingSetting);
			return success;
		}

		private bool CheckExitCode(ExitCode exitCode)
		{
			return exitCode.Equals(ExitCode.General) ||
				exitCode.Equals(ExitCode.InstallData) && _skipInstallDataErrors ||
				exitCode.Equals(ExitCode.InstallSqlScript) && _skipInstallSqlScriptErrors;
		}

		private void CheckWConsolePath()
		{
			if (!File.Exists(Program.updater.WConsolePath))
			{
				throw new FileNotFoundException(@"Can't find workspace console executable file",
					Program.updater.WConsolePath);
			}
		}

		protected override string GetLogFileName()
		{
			// Throws KeyNotFoundException when the scenario gives no "operation" parameter.
			return Parameters["operation"];
		}

		private string GetLoadFromRemoteSources()
		{
			return Program.updater.WConsoleConfig.SelectSingleNode("runtime/loadFromRemoteSources")?.Attributes["enabled"].Value;
		}

		private void SetLoadFromRemoteSources(string value)
		{
			// Each WConsoleConfig access loads the file afresh, so changes are made on a new copy
			// and saved back to WConsoleConfigPath.
			var root = Program.updater.WConsoleConfig;
			var xml = root.OwnerDocument;
			var runtime = root.SelectSingleNode("runtime");
			var loadFromRemoteSources = runtime.SelectSingleNode("loadFromRemoteSources");
			if (loadFromRemoteSources != null)
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					loadFromRemoteSources.Attributes["enabled"].Value = value;
				}
				else
				{
					runtime.RemoveChild(loadFromRemoteSources);
				}
			}
			else
			{
				// When the element is missing it is appended under runtime with the given value.
				var xmlText = xml.CreateDocumentFragment();
				xmlText.InnerXml = string.Format(@"<loadFromRemoteSources enabled=""{0}"" />", value);
				runtime.AppendChild(xmlText);
			}
			xml.Save(Program.updater.WConsoleConfigPath);
		}

		public override bool Execute()
		{
			var scriptExecutionMessage = string.Format("Executing WorkspaceConsole Action: {0}", GetLogFileName());
			ExtendedConsole.WriteLineInfo(scriptExecutionMessage);
			var arguments = GetArguments();
			var success = ExecuteWorkspaceConsole(arguments);
			ExtendedConsole.WriteLineInfo(string.Format("{0} completed {1}\n", scriptExecutionMessage, success ? "successful" : "with errors"));
			return success;
		}
	}
}
