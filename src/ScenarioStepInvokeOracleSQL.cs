/*
 * Runs a whole script as one Oracle command, echoing server info messages in white and applying
 * the optional timeout. Failures are logged and reported by returning false rather than throwing.
 * Oracle errors log only their message, and other errors log full details.
 */
using Newtonsoft.Json.Linq;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;

namespace LandaLia
{
	class ScenarioStepInvokeOracleSQL : ScenarioStepInvokeDb
	{
		public ScenarioStepInvokeOracleSQL(JToken jsonBody, Dictionary<string, string> macros) : base(jsonBody, macros)
		{
		}

		private void LogInfoMessage(object sender, OracleInfoMessageEventArgs e)
		{
			ExtendedConsole.WriteLineColor(e.Message, ConsoleColor.White);
		}

		protected override bool ExecuteSql(string connectionString, string script)
		{
			using (var conn = new OracleConnection(connectionString))
			using (var command = new OracleCommand(script, conn))
			{
				try
				{
					conn.Open();
					conn.InfoMessage += LogInfoMessage;
					if (_timeOut != null)
					{
						// CommandTimeout is in seconds.
						command.CommandTimeout = (int)_timeOut;
					}
					command.ExecuteNonQuery();
					return true;
				}
				catch (OracleException e)
				{
					LogError(e.Message);
				}
				catch (Exception e)
				{
					LogError(e.ToString());
				}
				return false;
			}
		}
	}
}
