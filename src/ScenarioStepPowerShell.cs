/*
 * Runs a PowerShell script file in a new in-process PowerShell instance, printing its output and
 * treating any written error as failure. Execute loads the script lazily, runs it and prints start
 * and completion lines, following the same pattern as the SQL steps.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Collections.Generic;

namespace LandaLia
{
	class ScenarioStepPowerShell : ScenarioStep
	{
		private readonly string _filePath;
		private string _script;

		protected string Script => string.IsNullOrWhiteSpace(_script) ? _script = File.ReadAllText(_filePath) : _script;

		public ScenarioStepPowerShell(JToken jsonBody, Dictionary<string, string> macros) : base(jsonBody, macros)
		{
			_filePath = GetParameter(@"FileName");
		}

		private bool ExecutePowerShell(string script)
		{
			using (var ps = PowerShell.Create())
			{
				try
				{
					// Piping through Out-String turns each output into text. Results that are null
					// or blank after trimming are not printed.
					foreach (var result in ps.AddScript(script).AddCommand("Out-String").Invoke())
					{
						var resultStr = result?.BaseObject.ToString().Trim();
						if (!string.IsNullOrWhiteSpace(resultStr))
						{
							ExtendedConsole.WriteLineInfo(resultStr);
						}
					}
					// Non-terminating errors don't throw; they fail the step through the catch.
					if (ps.Streams.Error.Count > 0)
					{
						throw new Exception("The script wrote errors");
					}
					return true;
				}
				catch (Exception ex)
				{
					// When the error stream has records, all their messages are joined with blank
					// lines between them, so the log keeps every error. Otherwise the caught
					// exception's message is used.
					var psErrorDetailed = (ps.Streams.Error.Count > 0)
						? ps.Streams.Error.Select(error => error.Exception.Message).Aggregate((stack, err) => string.Format("{0}\n\n{1}", stack, err))
						: ex.Message;
					LogError(psErrorDetailed);
				}
				return false;
			}
		}

		protected override string GetLogFileName()
		{
			return Path.GetFileName(_filePath);
		}

		public override bool Execute()
		{
			var scriptExecutionMessage = string.Format("Executing PowerShell Script: {0}", GetLogFileName());
			ExtendedConsole.WriteLineInfo(scriptExecutionMessage);
			var success = ExecutePowerShell(Script);
			ExtendedConsole.WriteLineInfo(string.Format("{0} completed {1}\n", scriptExecutionMessage, success ? "successful" : "with errors"));
			return success;
		}
	}
}
