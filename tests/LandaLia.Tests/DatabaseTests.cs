using System.Data.SqlClient;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace LandaLia.Tests
{
	public class DatabaseTests
	{
		[Fact]
		public void InvokeSqlRunsGoBatchesOnSqlServerAndLogsErrors()
		{
			using (var layout = new Layout())
			using (var server = new SqlServerStandIn(Path.Combine(layout.Root, "app.db"), "13", "RTM"))
			{
				File.WriteAllText(layout.ConfigPath, File.ReadAllText(layout.ConfigPath)
					.Replace("Data Source=unused", server.ConnectionString).Replace("\"Oracle\"", "\"" + Layout.MsSqlEngine + "\""));
				// Both the upper-case and lower-case GO lines split the script, giving two
				// batches. The first creates the table, and the second prints "inserting" and adds
				// 2 rows.
				layout.WriteFile("update.sql", "CREATE TABLE items(id INT, name TEXT);\nGO\nPRINT 'inserting'\nINSERT INTO items VALUES (1, 'a'), (2, 'b');\ngo\n");
				// This script fails because the table does not exist. Its SQLite message is
				// expected in its own log file.
				layout.WriteFile("bad.sql", "SELECT * FROM missing_table;\n");
				var output = layout.Run(@"{ 'Steps': [
					{ 'Type': 'InvokeSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/update.sql', 'TimeOut': '30' } },
					{ 'Type': 'InvokeSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/bad.sql' } } ] }");

				Assert.Contains("MS SQL Server version: expected 2014 SP1, actual 2016 RTM", output);
				Assert.Contains("inserting", output);
				Assert.Contains("Executing SQL Script: update.sql completed successful", output);
				Assert.Contains("Upgrade process completed with ERRORS", output);
				Assert.Contains("no such table: missing_table", File.ReadAllText(Assert.Single(layout.LogFiles("log_bad.sql_*.txt"))));
				using (var connection = new SqlConnection(server.ConnectionString))
				{
					connection.Open();
					Assert.Equal("2", new SqlCommand("SELECT COUNT(*) FROM items", connection).ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// The rows show the order of the comparison. 2012 SP4 fails despite its higher level
		/// because the release is older, 2014 RTM fails on level, 2014 SP2 passes, and an Oracle
		/// engine skips the check.
		/// </summary>
		[Theory]
		[InlineData(Layout.MsSqlEngine, "11", "SP4", "MS SQL Server version: expected 2014 SP1, actual 2012 SP4", false)]
		[InlineData(Layout.MsSqlEngine, "12", "RTM", "MS SQL Server version: expected 2014 SP1, actual 2014 RTM", false)]
		[InlineData(Layout.MsSqlEngine, "12", "SP2", "MS SQL Server version: expected 2014 SP1, actual 2014 SP2", true)]
		[InlineData("Oracle", "11", "RTM", "This is not MS SQL Server", true)]
		public void SqlServerPrerequisiteComparesReleaseAndLevel(string engineType, string major, string level, string line, bool passes)
		{
			using (var layout = new Layout(engineType: engineType))
			using (var server = new SqlServerStandIn(Path.Combine(layout.Root, "app.db"), major, level))
			{
				// Only the connection string is replaced; the engine type comes from the Layout
				// constructor argument.
				File.WriteAllText(layout.ConfigPath, File.ReadAllText(layout.ConfigPath).Replace("Data Source=unused", server.ConnectionString));
				var output = layout.Run("{ 'Steps': [ { 'Type': 'WorkspaceConsole', 'Params': { 'operation': 'Check' } } ] }");

				Assert.Contains(line, output);
				Assert.Equal(passes, output.Contains("Upgrade process completed SUCCESSFULLY."));
				Assert.Equal(!passes, output.Contains("Configuration setup error"));
			}
		}

		[Fact]
		public void InvokeOracleSqlRunsScriptsAndReportsFailures()
		{
			var database = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".db");
			using (var layout = new Layout("Data Source=" + database + ";User Id=app;Password=standin"))
			{
				layout.WriteFile("create.sql", "CREATE TABLE items(id INT);\nINSERT INTO items VALUES (1);\nINSERT INTO items VALUES (2);\n");
				layout.WriteFile("broken.sql", "CREATE TABL items2(id INT);\n");
				layout.WriteFile("more.sql", "INSERT INTO items VALUES (3);\n");
				// The first script inserts 1 and 2, and broken.sql fails with a syntax error. The
				// 'soon' timeout fails to parse, and the last step inserts 3 with the default
				// timeout.
				var output = layout.Run(@"{ 'Steps': [
					{ 'Type': 'InvokeOracleSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/create.sql', 'TimeOut': '30' } },
					{ 'Type': 'InvokeOracleSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/broken.sql' } },
					{ 'Type': 'InvokeOracleSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/more.sql', 'TimeOut': 'soon' } },
					{ 'Type': 'InvokeOracleSQL', 'Params': { 'FileName': '${UpdateScenarioDirectory}/more.sql' } } ] }");

				Assert.Contains("syntax error", File.ReadAllText(Assert.Single(layout.LogFiles("log_broken.sql_*.txt"))));
				Assert.Contains("Input string was not in a correct format", output);
				Assert.Contains("Upgrade process completed with ERRORS", output);
				using (var connection = new SqliteConnection("Data Source=" + database))
				{
					connection.Open();
					// A sum of 1 + 2 + 3 = 6 proves two things: the step with the bad timeout
					// inserted nothing, and the earlier failures did not stop the last step.
					// SQLite sums integers to a long, hence 6L.
					Assert.Equal(6L, new SqliteCommand("SELECT SUM(id) FROM items", connection).ExecuteScalar());
				}
			}
			File.Delete(database);
		}
	}
}
