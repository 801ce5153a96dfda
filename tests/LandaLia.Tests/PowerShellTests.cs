using Xunit;

namespace LandaLia.Tests
{
	public class PowerShellTests
	{
		[Fact]
		public void ScriptOutputIsPrinted()
		{
			using (var layout = new Layout())
			{
				layout.WriteFile("compute.ps1", "$sum = 20 + 22\nWrite-Output \"sum $sum\"\n\"product $(6 * 7)\"\n");
				var output = layout.Run("{ 'Steps': [ { 'Type': 'PowerShell', 'Params': { 'FileName': '${UpdateScenarioDirectory}/compute.ps1' } } ] }");

				// Write-Output and a bare string both reach the output in order; 20 + 22 and 6 * 7
				// each give 42.
				Assert.Contains("sum 42\nproduct 42\n", output);
				Assert.Contains("Upgrade process completed SUCCESSFULLY.", output);
			}
		}

		[Theory]
		[InlineData("throw 'cannot update the site'")]
		[InlineData("Write-Error 'cannot update the site'\n'done'")]
		public void FailingScriptIsLogged(string script)
		{
			using (var layout = new Layout())
			{
				layout.WriteFile("fail.ps1", script + "\n");
				var output = layout.Run("{ 'Steps': [ { 'Type': 'PowerShell', 'Params': { 'FileName': '${UpdateScenarioDirectory}/fail.ps1' } } ] }");

				Assert.Contains("cannot update the site", output);
				Assert.Contains("cannot update the site", System.IO.File.ReadAllText(Assert.Single(layout.LogFiles("log_fail.ps1_*.txt"))));
				Assert.Contains("Upgrade process completed with ERRORS", output);
			}
		}
	}
}
