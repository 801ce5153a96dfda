using System.IO;
using Xunit;

namespace LandaLia.Tests
{
	public class ScenarioTests
	{
		[Fact]
		public void RunsAllowedStepsInOrderWithMacrosAndDefaults()
		{
			using (var layout = new Layout())
			{
				// Here ${WebRootDirectory} and ${PkgPath} both expand to the web root.
				// ${UpdateScenarioDirectory} expands to the layout root, where Run writes
				// UpdateScenario.json.
				var output = layout.Run(@"{ 'Steps': [
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'First', 'web': '${WebRootDirectory}', 'pkg': '${PkgPath}',
						'scenario': '${UpdateScenarioDirectory}', 'logs': '${WorkspaceConsoleLogDirectory}' } },
					{ 'Type': 'Unlisted', 'Params': { 'operation': 'Skipped' } },
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Second', 'autoExit': 'false' } } ] }");

				Assert.Contains("-web=" + layout.WebRoot + "\n", output);
				Assert.Contains("-pkg=" + layout.WebRoot + "\n", output);
				Assert.Contains("-scenario=" + layout.Root + "\n", output);
				Assert.Contains("-logs=" + layout.LogDirectory + "\n", output);
				// destinationPath is added even though no step names it, pointing at Temp under
				// the console folder.
				Assert.Contains("-destinationPath=" + Path.Combine(layout.ConsoleDirectory, "Temp") + "\n", output);
				// Splitting on a text and subtracting one counts its occurrences. The count of 2
				// means each console run got logPath.
				Assert.Equal(2, output.Split(new[] { "-logPath=" + layout.LogDirectory + "\n" }, 0).Length - 1);
				Assert.Equal(2, output.Split(new[] { "loadFromRemoteSources: true" }, 0).Length - 1);
				// The first step gets autoExit=true by default before the second step starts, and
				// the second step's own value replaces it.
				Assert.True(output.IndexOf("-autoExit=true") < output.IndexOf("Action: Second"));
				Assert.Contains("-autoExit=false", output);
				Assert.DoesNotContain("Skipped", output);
				Assert.Contains("Upgrade process completed SUCCESSFULLY.", output);
				// Both runs saw loadFromRemoteSources set, yet the config file no longer holds it
				// after the run.
				Assert.DoesNotContain("loadFromRemoteSources", File.ReadAllText(layout.ConfigPath));
			}
		}

		[Theory]
		[InlineData("scenario", "Can't find UpdateScenario file")]
		[InlineData("config", "Can't find workspace console config file")]
		[InlineData("repeated", "An item with the same key has already been added")]
		public void BadStartPrintsOneMessageAndRunsNoStep(string fault, string message)
		{
			using (var layout = new Layout())
			{
				var scenario = layout.WriteFile("UpdateScenario.json", "{ 'Steps': [ { 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Never' } } ] }");
				// The missing config is placed four folders below the root.
				var config = fault == "config" ? Path.Combine(layout.Root, "a", "b", "c", "d", "missing.config") : layout.ConfigPath;
				var output = fault == "repeated"
					? layout.RunLandaLia("/wcConfigPath=" + config, "-wcConfigPath=" + config, "/updateScenarioPath=" + scenario)
					: layout.RunLandaLia("/wcConfigPath=" + config, "/updateScenarioPath=" + (fault == "scenario" ? scenario + ".missing" : scenario));

				// A split count of 2 means the message appears exactly once.
				Assert.Equal(2, output.Split(new[] { message }, 0).Length);
				Assert.DoesNotContain("Executing", output);
			}
		}

		[Fact]
		public void FailingStepIsLoggedAndLaterStepsRun()
		{
			using (var layout = new Layout())
			{
				var output = layout.Run(@"{ 'Steps': [
					{ 'Type': 'PowerShell', 'Params': { 'FileName': '${UpdateScenarioDirectory}/missing.ps1' } },
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Unresolved', 'sourcePath': '${WebRootDirectory}/none' } },
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'After' } } ] }");

				Assert.Single(layout.LogFiles("log_missing.ps1_*.txt"));
				Assert.Contains("-sourcePath\n", output);
				Assert.Contains("Action: Unresolved completed with errors", output);
				Assert.Contains("Action: After completed successful", output);
				Assert.Contains("Upgrade process completed with ERRORS", output);
				Assert.Contains("Find upgrade logs in the folder: " + layout.LogDirectory, output);
			}
		}

		[Fact]
		public void SourcePathFallsBackToPkgFolder()
		{
			using (var layout = new Layout())
			{
				// With a Pkg folder under the web root, a sourcePath that does not exist falls
				// back to it, while an existing one is passed as given.
				Directory.CreateDirectory(Path.Combine(layout.WebRoot, "Pkg"));
				var output = layout.Run(@"{ 'Steps': [
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Given', 'sourcePath': '${UpdateScenarioDirectory}' } },
					{ 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Fallback', 'sourcePath': '${WebRootDirectory}/none' } } ] }");

				Assert.Contains("-sourcePath=" + layout.Root + "\n", output);
				Assert.Contains("-sourcePath=" + Path.Combine(layout.WebRoot, "Pkg") + "\n", output);
				Assert.Contains("Upgrade process completed SUCCESSFULLY.", output);
			}
		}

		[Fact]
		public void AccessPermissionsCreateFoldersAndReportRefusal()
		{
			using (var layout = new Layout())
			{
				// An empty step list still creates both folders, whose backslash names are single
				// folder names on this platform. The access-rule refusal is expected exactly four
				// times.
				var output = layout.Run("{ 'Steps': [] }");

				Assert.True(Directory.Exists(Path.Combine(layout.WebRoot, @"Terrasoft.WebApp\conf")));
				Assert.True(Directory.Exists(Path.Combine(layout.WebRoot, @"Terrasoft.WebApp\Terrasoft.Configuration\Pkg")));
				Assert.Equal(4, output.Split(new[] { "Add access rule exception: Operation is not supported on this platform." }, 0).Length - 1);
			}
		}
	}
}
