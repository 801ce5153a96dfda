/*
 * Runs a script on SQL Server through an SMO ServerConnection wrapped around a SqlConnection,
 * echoing server info messages in white. The optional timeout becomes the statement timeout in
 * seconds. Errors are logged and turned into a false result, and connection failures log the inner
 * exception's message.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Data.SqlClient;

namespace LandaLia
{
	class ScenarioStepInvokeSQL : ScenarioStepInvokeDb
	{
		public ScenarioStepInvokeSQL(JToken jsonBody, Dictionary<string, string> macros) : base(jsonBody, macros)
		{
		}

		private void LogInfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			ExtendedConsole.WriteLineColor(e.Message, ConsoleColor.White);
		}

		protected override bool ExecuteSql(string connectionString, string script)
		{
			using (var sqlConnection = new SqlConnection(connectionString))
			{
				try
				{
					var server = new Server(new ServerConnection(sqlConnection));
					server.ConnectionContext.InfoMessage += LogInfoMessage;
					if (_timeOut != null)
					{
						server.ConnectionContext.StatementTimeout = (int)_timeOut;
					}
					server.ConnectionContext.ExecuteNonQuery(script);
					return true;
				}
				catch (ConnectionException e)
				{
					LogError(e.InnerException.Message);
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
