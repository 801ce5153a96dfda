/*
 * Checks the Microsoft SQL Server behind the updater's connection string against an expected
 * version such as "2014 SP1". For any other database engine type it does nothing, and Check
 * passes. Otherwise the constructor reads the major version number and service pack level through
 * SERVERPROPERTY and maps the number to a year name. It also turns the expected text into a
 * release number and pack level. Check passes on a newer release, or on the same release with an
 * equal or higher pack.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

namespace LandaLia.Prerequisites
{
	public class SqlServer : BasePrerequisite
	{
		private const string sqlProductMajorVersion = @"SELECT SERVERPROPERTY('ProductMajorVersion')";
		private const string sqlProductLevel = @"SELECT SERVERPROPERTY('ProductLevel')";
		private const string sqlCheckSameServer = @"SELECT
	CASE
		WHEN HOST_NAME() = SERVERPROPERTY('MachineName') THEN '1'
		ELSE '0'
	END";
		
		/// <summary>
		/// Compared exactly with the updater's DbEngineType; any other value marks the database as
		/// not MS SQL.
		/// </summary>
		private const string MsSqlEngineType = @"Terrasoft.DB.MSSql.MSSqlEngine, Terrasoft.DB.MSSql";

		public int ActualRelease
		{ get; private set; }

		public int ActualProductLevel
		{ get; private set; }

		public int ExpectedRelease
		{ get; private set; }

		public int ExpectedProductLevel
		{ get; private set; }

		public string ConnectionString
		{ get; private set; }

		public bool IsMsSql
		{ get; private set; }

		/// <summary>
		/// Maps major version numbers to year names. GetReleaseFromVersion searches it the other
		/// way, by name.
		/// </summary>
		Dictionary<int, string> versions = new Dictionary<int, string>
		{
			{ 14, "2017" },
			{ 13, "2016" },
			{ 12, "2014" },
			{ 11, "2012" },
			{ 10, "2008" },
			{ 9, "2005" },
			{ 8, "2000" },
			{ 7, "7" }
		};

		public SqlServer(string expectedVersion) : base(expectedVersion)
		{
			ConnectionString = Program.updater.ConnectionString;
			IsMsSql = CheckEgineType(Program.updater.DbEngineType);
			if (!IsMsSql)
			{
				return;
			}
			ActualRelease = GetActualRelease();
			// A release above the table, such as 15, shows as "2017+". A release below the table,
			// or 0 from a failed query, shows as not available.
			ActualVersion = GetVersionFromRelease(ActualRelease) ?? BasePrerequisite.notAvailableVersion;
			ActualProductLevel = GetActualProductLevel();
			// Splits on whitespace, so "2016 SP2" gives release 13 and level 2. Without a second
			// part the expected level stays 0, which is RTM.
			var versionInfo = expectedVersion.Split();
			ExpectedRelease =  GetReleaseFromVersion(versionInfo[0]);
			if (versionInfo.Length > 1)
			{
				ExpectedProductLevel = ParseProductLevel(versionInfo[1]);
			}
		}

		private string ExecuteScalar(string sql)
		{
			// On any query error the message is printed and this empty string is returned. The
			// empty string then parses to release 0 and level 0.
			string data = string.Empty;
			try
			{
				using (SqlConnection connection = new SqlConnection(ConnectionString))
				{
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						connection.Open();
						// A result that is not a string throws InvalidCastException, which the
						// general catch below handles.
						data = (string)command.ExecuteScalar();
					}
				}
			}
			catch (SqlException se)
			{
				ExtendedConsole.WriteLineError(se.Message);
			}
			catch (System.Exception ex)
			{
				ExtendedConsole.WriteLineError(ex.Message);
			}
			return data;
		}

		private int GetActualRelease()
		{
			int value = 0;
			int.TryParse(ExecuteScalar(sqlProductMajorVersion), out value);
			return value;
		}

		private string GetVersionFromRelease(int release)
		{
			string version;
			versions.TryGetValue(release, out version);
			if (string.IsNullOrEmpty(version))
			{
				var maxKey = versions.Keys.Max();
                if (release > maxKey)
                {
					version = string.Format("{0}+", versions[maxKey]);
				}
			}
			return version;
		}

		private int GetReleaseFromVersion(string version)
		{
			// An unknown year name returns the default key 0, and then Check fails.
			return versions.FirstOrDefault(v => v.Value.Equals(version)).Key;
		}

		private int GetActualProductLevel()
		{
			var productLevel = ExecuteScalar(sqlProductLevel);
			return ParseProductLevel(productLevel);
		}

		private string GetProductLevel(int productLevel)
		{
			// Level 0 prints as RTM and any other level as SP plus the number, so 2 gives SP2.
			if (productLevel == 0)
			{
				return "RTM";
			}
			return string.Concat("SP", productLevel);
		}

		private int ParseProductLevel (string productLevel)
		{
			int value;
			// RTM, empty text, or text without SP gives 0, and "SP3" gives 3.
			if (string.IsNullOrWhiteSpace(productLevel) || productLevel.Equals("RTM") || !productLevel.Contains("SP"))
			{
				value = 0;
			}
			else
			{
				int.TryParse(productLevel.Replace("SP", string.Empty), out value);
			}
			return value;
		}

		private bool CheckSameServer()
		{
			var executeResult = false;
			bool.TryParse(ExecuteScalar(sqlCheckSameServer), out executeResult);
			if (!executeResult)
			{
				throw new ConfigurationDifferentDbServerException();
			}
			return executeResult;
		}

		private bool CheckEgineType(string dbEngineType)
		{
			return MsSqlEngineType.Equals(dbEngineType);
		}

		public override bool Check()
		{
			// Example: an expected "2014 SP1" means release 12, level 1. It passes with release 13
			// at any level, or with 12 at SP1 or higher. It fails with 12 at RTM.
			return !IsMsSql || (ExpectedRelease != 0 && (ActualRelease > ExpectedRelease || ((ActualRelease == ExpectedRelease) && ActualProductLevel >= ExpectedProductLevel)));
		}

		public override string ToString()
		{
			if (!IsMsSql)
			{
				return "This is not MS SQL Server";
			}
			return string.Format("MS SQL Server version: expected {0}, actual {1} {2}", ExpectedVersion, ActualVersion, GetProductLevel(ActualProductLevel));
		}
	}
}
