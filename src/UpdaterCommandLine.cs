/*
 * Holds the updater's settings, derived from command line arguments and the workspace console's
 * XML config. These cover the config path, the console and web root folders, the connection
 * string, the scenario JSON and the macros that steps substitute. Most values are computed lazily
 * and cached once non-blank. Run fills the macros and executes every step of the scenario, passing
 * the allowed step types read from app settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Configuration;

namespace LandaLia
{
	class UpdaterCommandLine : CommandLine
	{
		public Dictionary<string, string> Macros { get; set; } = new Dictionary<string, string>();

		private const string WConsoleFileName = "Terrasoft.Tools.WorkspaceConsole.exe";
		private const string WConsoleConfigFileName = "Terrasoft.Tools.WorkspaceConsole.exe.config";
		private const string ConfigPathKey = "wcConfigPath";
		private const string UpdateScenarioPathKey = "updateScenarioPath";
		private const string UpdateScenarioFileName = @"Scenario\UpdateScenario.json";
		private string _currentExecutablePath;
		private string _scenarioPath;
		private string _connectionString;
		private string _jsonScenario;
		private string _wConsoleDirectory;
		private string _configPath;

		public UpdaterCommandLine(string[] args) : base(args)
		{
		}

		/// <summary>
		/// Cached only when non-blank, so a null or empty result is recomputed on each access. The
		/// other cached properties follow the same pattern.
		/// </summary>
		private string CurrentExecutablePath =>
			string.IsNullOrWhiteSpace(_currentExecutablePath)
				? _currentExecutablePath = Assembly.GetEntryAssembly().Location
				: _currentExecutablePath;

		/// <summary>
		/// The -updateScenarioPath argument wins. Otherwise the path is
		/// Scenario\UpdateScenario.json next to the executable.
		/// </summary>
		private string ScenarioPath =>
			string.IsNullOrWhiteSpace(_scenarioPath)
				? _scenarioPath = Parameters.NamedParameters.ContainsKey(UpdateScenarioPathKey)
					? Parameters.NamedParameters[UpdateScenarioPathKey]
					: Path.Combine(Path.GetDirectoryName(CurrentExecutablePath), UpdateScenarioFileName)
				: _scenarioPath;

		public string ConnectionString =>
			string.IsNullOrWhiteSpace(_connectionString)
				? _connectionString = LoadConnectionString()
				: _connectionString;

		public string DbEngineType => WConsoleConfig.SelectSingleNode(@"terrasoft/db/general/@engineType")?.Value;

		public string JsonScenario =>
			string.IsNullOrWhiteSpace(_jsonScenario)
				? _jsonScenario = LoadJsonScenario()
				: _jsonScenario;

		public string WConsoleDirectory =>
			string.IsNullOrWhiteSpace(_wConsoleDirectory)
				? _wConsoleDirectory = Path.GetDirectoryName(WConsoleConfigPath)
				: _wConsoleDirectory;

		public string WConsolePath => Path.Combine(WConsoleDirectory, WConsoleFileName);

		/// <summary>
		/// Three levels above the console folder: for C:\r\a\b\c, GetParent gives C:\r\a\b and the
		/// two Parent steps give C:\r.
		/// </summary>
		public string WebRootDirectory => Directory.GetParent(WConsoleDirectory).Parent.Parent.FullName;

		public string PkgPath => WebRootDirectory;

		public string DefaultLogDirectory => Path.Combine(WConsoleDirectory, "Log");
		
		public string DefaultDestinationDirectory => Path.Combine(WConsoleDirectory, "Temp");

		public string WConsoleConfigPath => string.IsNullOrWhiteSpace(_configPath)
			? _configPath = Parameters.NamedParameters.ContainsKey(ConfigPathKey)
				? Parameters.NamedParameters[ConfigPathKey]
				: Path.Combine(Directory.GetParent(CurrentExecutablePath).Parent.FullName, WConsoleConfigFileName)
			: _configPath;

		public XmlNode WConsoleConfig
		{
			get
			{
				CheckConfigPath();
				// Loaded from disk on every access, so each caller gets a separate copy.
				var xml = new XmlDocument();
				// A null resolver stops the loader from fetching external DTDs or entities.
				xml.XmlResolver = null;
				xml.Load(WConsoleConfigPath);
				return xml.DocumentElement;
			}
		}

		private string LoadConnectionString()
		{
			var cnfRootNode = WConsoleConfig;
			// Two lookups are made. The first reads the connection string name from
			// terrasoft/db/general, and the second finds the matching add element under
			// connectionStrings. If either is missing the result is null.
			var cnfName = cnfRootNode.SelectSingleNode(@"terrasoft/db/general/@connectionStringName")?.Value;
			var xpath = string.Format(@"connectionStrings/add[@name=""{0}""]/@connectionString", cnfName);
			return cnfRootNode.SelectSingleNode(xpath)?.Value;
		}

		private void CheckConfigPath()
		{
			if (!File.Exists(WConsoleConfigPath))
			{
				throw new FileNotFoundException("Can't find workspace console config file", WConsoleConfigPath);
			}
		}

		private string LoadJsonScenario()
		{
			CheckScenarioPath();
			return File.ReadAllText(ScenarioPath);
		}

		private void CheckScenarioPath()
		{
			if (!File.Exists(ScenarioPath))
			{
				throw new FileNotFoundException("Can't find UpdateScenario file", ScenarioPath);
			}
		}

		private void FillMacros()
		{
			Macros[@"${UpdateScenarioDirectory}"] = Path.GetDirectoryName(ScenarioPath);
			Macros[@"${PkgPath}"] = PkgPath;
			Macros[@"${WorkspaceConsoleLogDirectory}"] = DefaultLogDirectory;
			Macros[@"${WebRootDirectory}"] = WebRootDirectory;
		}

		private string[] GetAllowedStepTypes() =>
			ConfigurationManager.AppSettings["AllowedStepTypes"]?.Split(',') ?? new string[0];

		public override int Run()
		{
			FillMacros();
			// Returns 0 whenever ExecuteAllSteps returns.
			new UpdateScenario(ConnectionString, JsonScenario, Macros) { AllowedStepTypes = GetAllowedStepTypes() }.ExecuteAllSteps();
			return 0;
		}
	}
}
