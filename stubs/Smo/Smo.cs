// Stand-in for the SQL Server management objects library (SMO): only the members the updater
// calls. The served library takes another SqlClient's connection than the one the updater hands it.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
	public class ConnectionException : Exception
	{
		public ConnectionException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Runs scripts on the SqlConnection it is given, one batch per GO separator.
	/// </summary>
	public class ServerConnection
	{
		private static readonly Regex BatchSeparator = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
		private readonly SqlConnection _connection;

		public ServerConnection(SqlConnection sqlConnection)
		{
			_connection = sqlConnection;
		}

		public int StatementTimeout { get; set; } = 600;

		public event SqlInfoMessageEventHandler InfoMessage
		{
			add { _connection.InfoMessage += value; }
			remove { _connection.InfoMessage -= value; }
		}

		public int ExecuteNonQuery(string sqlCommand)
		{
			var affected = 0;
			try
			{
				if (_connection.State != ConnectionState.Open)
				{
					_connection.Open();
				}
				foreach (var batch in BatchSeparator.Split(sqlCommand).Where(b => !string.IsNullOrWhiteSpace(b)))
				{
					using (var command = new SqlCommand(batch, _connection) { CommandTimeout = StatementTimeout })
					{
						affected += command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException e)
			{
				throw new ConnectionException("A batch failed: " + e.Message, e);
			}
			return affected;
		}
	}
}

namespace Microsoft.SqlServer.Management.Smo
{
	public class Server
	{
		public Server(ServerConnection serverConnection)
		{
			ConnectionContext = serverConnection;
		}

		public ServerConnection ConnectionContext { get; }
	}
}
