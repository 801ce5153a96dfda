using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LandaLia.Tests
{
	public class PrerequisiteTests
	{
		private const string Scenario = "{ 'Steps': [ { 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Update' } } ] }";

		[Fact]
		public void AllChecksPassThenScenarioRuns()
		{
			using (var layout = new Layout())
			{
				// Two more dependency keys are added to the copied registry before the run. The
				// expected actual list then holds three redistributables.
				var dependencies = Path.Combine(layout.Registry, "ClassesRoot", "installer", "dependencies");
				Directory.CreateDirectory(Path.Combine(dependencies, "{d992c12e-cab2-426f-bde3-fb8c53950b0d}"));
				Directory.CreateDirectory(Path.Combine(dependencies, "{e2803110-78b3-4664-a479-3611a381656a}"));
				var output = layout.Run(Scenario);

				// The layout's default engine type is Oracle, so the SQL Server check only prints
				// that it is not MS SQL Server.
				Assert.Contains("\t.NET Framework version: expected 4.7.2, actual 4.7.2\n\tThis is not MS SQL Server\n", output);
				Assert.Matches(@"\tRedis server version: expected 3\.2, actual \d+\.\d+\n", output);
				Assert.Contains("\texpected\n\t\tMicrosoft Visual C++ 2017 Redistributable (x64)\n\tactual\n\t\tMicrosoft Visual C++ 2017 Redistributable (x64)\n\t\tMicrosoft Visual C++ 2015 Redistributable (x86)\n\t\tMicrosoft Visual C++ 2015 Redistributable (x64)\n", output);
				Assert.Contains("Upgrade process completed SUCCESSFULLY.", output);
			}
		}

		[Fact]
		public void RedisMajorVersionsCompareAsNumbers()
		{
			using (var layout = new Layout())
			{
				var server = Path.Combine(layout.Root, "C:/Program Files/Redis/redis-server.exe");
				File.Delete(server);
				// This script stands in for redis-server and prints a version with major number
				// 10. The expected "actual 10.0" passes against 3.2, which a text comparison would
				// fail because "10" sorts before "3".
				File.WriteAllText(server, "#!/bin/sh\necho 'Redis server v=10.0.1 sha=00000000:0 bits=64'\n");
				Layout.Shell("chmod", "+x", server);
				var output = layout.Run(Scenario);

				Assert.Contains("\tRedis server version: expected 3.2, actual 10.0\n", output);
				Assert.Contains("Upgrade process completed SUCCESSFULLY.", output);
			}
		}

		[Fact]
		public void OldFrameworkStopsTheRun()
		{
			using (var layout = new Layout())
			{
				var values = Path.Combine(layout.Registry, "LocalMachine", "software", "microsoft", "net framework setup", "ndp", "v4", "full", "values.xml");
				// Lowering the stored release value makes the updater report 4.7.1, below the
				// required 4.7.2.
				File.WriteAllText(values, File.ReadAllText(values).Replace("461808", "461308"));

				AssertStopped(layout.Run(Scenario), ".NET Framework version: expected 4.7.2, actual 4.7.1\n");
			}
		}

		[Fact]
		public void MissingVisualCppStopsTheRun()
		{
			using (var layout = new Layout())
			{
				// With this key gone, the expected output shows nothing listed under actual before
				// the setup error.
				Directory.Delete(Path.Combine(layout.Registry, "ClassesRoot", "installer", "dependencies", ",,amd64,14.0,bundle"), true);

				AssertStopped(layout.Run(Scenario), "\tactual\nConfiguration setup error");
			}
		}

		private static void AssertStopped(string output, string line)
		{
			Assert.Contains(line, output);
			// A failed check must print the setup error, and no line containing "Executing" may
			// follow.
			Assert.Contains("Configuration setup error:\nInstalled components/software have an outdated version.", output);
			Assert.DoesNotContain("Executing", output);
		}
	}
}
