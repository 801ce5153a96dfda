/*
 * Runs an update scenario given as JSON. It reads the Steps array and keeps the steps whose Type
 * is in AllowedStepTypes. Those steps run in order through ScenarioStep with the macro dictionary,
 * and one overall success or failure message is printed. A failing step is reported, and later
 * steps still run.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;

namespace LandaLia
{
	public class UpdateScenario
	{
		private string _connectionString;
		private string _jsonScenario;
		private Dictionary<string, string> _macros;
		/// <summary>
		/// Must be set before ExecuteAllSteps is called. When it is null or empty, no step runs and
		/// nothing is printed.
		/// </summary>
		public string[] AllowedStepTypes;
		
		public UpdateScenario(string connectionString, string jsonScenario, Dictionary<string, string> macros)
		{
			_connectionString = connectionString;
			// Doubles every backslash so Windows paths in the text become valid JSON escapes;
			// C:\logs becomes C:\\logs.
			_jsonScenario = jsonScenario.Replace(@"\", @"\\");
			_macros = macros;
		}
		
		public void ExecuteAllSteps()
		{
			if (this.AllowedStepTypes == null || this.AllowedStepTypes.Length == 0)
			{
				return;
			}
			
			var steps = JObject.Load(new JsonTextReader(new StringReader(_jsonScenario))).Property("Steps").Value
								.Children().Select(stepJson =>
								{
									// Type is looked up case-insensitively, but the
									// AllowedStepTypes match on the next line is case-sensitive.
									return new KeyValuePair<string, JToken>(((JObject)stepJson).GetValue("Type", StringComparison.OrdinalIgnoreCase).ToString(), stepJson);
								}).Where(step => this.AllowedStepTypes.Contains(step.Key));
			bool resultIsSuccess = true;
			foreach (KeyValuePair<string, JToken> step in steps)
			{
				// The &= keeps running later steps after one fails, and any single failure makes
				// the final message the failure one.
				resultIsSuccess &= ExecuteStep(step);
			}
			if (resultIsSuccess)
			{
				PrintSuccess();
			}
			else
			{
				PrintFailure();
			}
		}

		private	void PrintSuccess() {
			ExtendedConsole.WriteLineSuccess("\nUpgrade process completed SUCCESSFULLY.");	
		}

		private void PrintFailure() {
			ExtendedConsole.WriteLineError("\nUpgrade process completed with ERRORS. Please contact our support team.\nFind upgrade logs in the folder: " + Program.updater.DefaultLogDirectory);
			ExtendedConsole.WriteLineError("PLEASE NOTE: If you can login to the site but still have errors in log, updrade process is not finished yet!");
		}

		public bool ExecuteStep(KeyValuePair<string, JToken> step)
		{
			try
			{
				return ScenarioStep.CreateStep(step.Key, step.Value, _macros).Execute();
			}
			catch (FileNotFoundException notFoundEx)
			{
				ExtendedConsole.WriteLineError(notFoundEx.Message);
				string fileName = string.Format("log_{0}_{1:yyyy_MM_dd_HH_mm_ss}.txt",Path.GetFileName(notFoundEx.FileName), DateTime.Now);
				// The log folder is created first, so writing the file does not fail on a missing
				// folder.
				Directory.CreateDirectory(Program.updater.DefaultLogDirectory);
				var filePath = Path.Combine(Program.updater.DefaultLogDirectory, fileName);
				ExtendedConsole.WriteFile(notFoundEx.Message , filePath);
			}
			catch (Exception ex)
			{
				ExtendedConsole.WriteLineError(string.Format("{0}\n{1}", ex.Message, ex.StackTrace));
			}
			// Reached only after an exception, so a step that throws counts as failed.
			return false;
		}
	}
}
