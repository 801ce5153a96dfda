/*
 * Shared flow for SQL script steps. The constructor reads TimeOut and FileName from the parameters
 * and the connection string from the updater. Execute then loads the script file, passes it to the
 * subclass's ExecuteSql and prints start and completion lines.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Generic;

namespace LandaLia
{
	abstract class ScenarioStepInvokeDb : ScenarioStep
	{
		protected readonly string _filePath;
		protected readonly int? _timeOut;
		protected readonly string _connectionString;
		private string _script;

		/// <summary>
		/// Read lazily on first use. An empty file is read again on each access.
		/// </summary>
		protected string Script => string.IsNullOrWhiteSpace(_script) ? _script = File.ReadAllText(_filePath) : _script;

		public ScenarioStepInvokeDb(JToken jsonBody, Dictionary<string, string> macros) : base(jsonBody, macros)
		{
			var timeOutStr = GetParameter(@"TimeOut");
			// Convert.ToInt16 throws for values above 32767 or for non-numeric text. A blank value
			// leaves the timeout unset.
			_timeOut = !string.IsNullOrWhiteSpace(timeOutStr) ? Convert.ToInt16(timeOutStr) : (int?)null;
			_filePath = GetParameter(@"FileName");
			// Read at construction, so Program.updater must already be set.
			_connectionString = Program.updater.ConnectionString;
		}

		protected override string GetLogFileName()
		{
			return Path.GetFileName(_filePath);
		}

		protected abstract bool ExecuteSql(string connectionString, string script);

		public override bool Execute()
		{
			var scriptExecutionMessage = string.Format("Executing SQL Script: {0}", GetLogFileName());
			ExtendedConsole.WriteLineInfo(scriptExecutionMessage);
			var success = ExecuteSql(_connectionString, Script);
			ExtendedConsole.WriteLineInfo(string.Format("{0} completed {1}\n", scriptExecutionMessage, success ? "successful" : "with errors"));
			return success;
		}
	}
}
