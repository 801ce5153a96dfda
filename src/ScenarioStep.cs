/*
 * Base for scenario steps. CreateStep maps a step type name to a class in the LandaLia assembly
 * that carries the ScenarioStep prefix, and the constructor copies the step's "Params" object into
 * Parameters after macro substitution. Subclasses read values with GetParameter and implement
 * Execute, and LogError prints an error and writes it to a timestamped file under the updater's
 * log directory.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace LandaLia
{
	abstract class ScenarioStep
	{
		private const string CurrentAssemblyName = @"LandaLia";
		private static Assembly _currentAssembly;
		/// <summary>
		/// Cached on first use. First throws if no loaded assembly has that name.
		/// </summary>
		private static Assembly CurrentAssembly => _currentAssembly ??
		                                           (_currentAssembly = AppDomain.CurrentDomain.GetAssemblies()
			                                           .First(a => a.GetName().Name == CurrentAssemblyName));

		private const string ScenarioStepPrefix = @"ScenarioStep";

		public abstract bool Execute();

		protected Dictionary<string, string> Macros;
		protected Dictionary<string, string> Parameters = new Dictionary<string, string>();

		protected ScenarioStep(JToken jsonBody, Dictionary<string, string> macros)
		{
			Macros = macros;
			// "Params" is matched without regard to case. If it is absent the token is null and no
			// parameters are set.
			var paramsToken = ((JObject)jsonBody).GetValue("Params", StringComparison.OrdinalIgnoreCase);
			FillParametersFromJson((JObject)paramsToken);
		}

		public static ScenarioStep CreateStep(string stepType, JToken jsonBody, Dictionary<string, string> macros)
		{
			var stepTypeType = GetStepType(stepType);
			if (stepTypeType == null)
			{
				throw new NotSupportedException(string.Format("Unsupported scenario step: {0}", stepType));
			}
			try
			{
				// Activator passes jsonBody and macros to the subclass constructor, so every step
				// type needs a constructor with that signature.
				return (ScenarioStep)Activator.CreateInstance(stepTypeType, jsonBody, macros);
			}
			catch (Exception e) when (e.InnerException != null)
			{
				// Activator wraps exceptions thrown by the constructor, so the inner one is
				// rethrown to surface the step's own error.
				throw e.InnerException;
			}
		}

		private static Type GetStepType(string stepType)
		{
			// For example, "PowerShell" resolves to the class named ScenarioStepPowerShell. Names
			// compare case-sensitively.
			var stepTypeName = ScenarioStepPrefix + stepType;
			return CurrentAssembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, stepTypeName));
		}

		protected void FillParametersFromJson(JObject paramsObject)
		{
			if (paramsObject == null)
			{
				return;
			}
			foreach (var property in paramsObject.Properties())
			{
				var value = property.Value.ToString();
				var key = property.Name;
				// Values are stored as JSON text, so a nested object or array becomes its
				// serialized form.
				Parameters[key] = ApplyMacros(value);
			}
		}

		protected string ApplyMacros(string text)
		{
			foreach (var macro in Macros)
			{
				// Replacements run in dictionary order over the whole string: with ${PkgPath}
				// mapped to C:\w, "${PkgPath}\x" becomes "C:\w\x".
				text = text.Replace(macro.Key, macro.Value);
			}
			return text;
		}

		protected string GetParameter(string name)
		{
			// The match ignores case, and a missing name yields null.
			return Parameters.FirstOrDefault(param => param.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
		}

		protected void CreateDirectory(string path, bool forceDelete = false)
		{
			// With forceDelete an existing directory is removed with all its contents and
			// recreated empty. Without it an existing directory is left as is.
			if (Directory.Exists(path))
			{
				if (forceDelete)
				{
					Directory.Delete(path, true);
				}
				else
				{
					return;
				}
			}
			Directory.CreateDirectory(path);
		}

		protected virtual void LogError(string message)
		{
			ExtendedConsole.WriteLineError(message);
			ExtendedConsole.WriteFile(message, GetLogPath());
		}

		protected virtual string GetLogPath()
		{
			var dir = Program.updater.DefaultLogDirectory;
			CreateDirectory(dir);
			// The name joins the subclass's GetLogFileName with the current time to the second,
			// for example "log_a.sql_<time>.txt".
			var fileName = string.Format("log_{0}_{1:yyyy_MM_dd_HH_mm_ss}.txt", GetLogFileName(), DateTime.Now);
			return Path.Combine(dir, fileName);
		}

		protected virtual string GetLogFileName() => string.Empty;
	}
}
