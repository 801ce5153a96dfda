// Stand-in for the Oracle managed data provider: only the members the updater calls. No Oracle
// server can be had, so the connection string's Data Source names a SQLite database file in
// which the commands run; SQLite's errors come back as OracleException.
using System;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
	public class OracleException : Exception
	{
		public OracleException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class OracleInfoMessageEventArgs : EventArgs
	{
		public string Message { get; set; }
	}

	public delegate void OracleInfoMessageEventHandler(object sender, OracleInfoMessageEventArgs eventArgs);

	public class OracleConnection : IDisposable
	{
		internal readonly SqliteConnection Connection;

		public OracleConnection(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)builder["Data Source"] }.ConnectionString);
		}

#pragma warning disable CS0067 // SQLite sends no informational messages.
		public event OracleInfoMessageEventHandler InfoMessage;
#pragma warning restore CS0067

		public void Open()
		{
			try
			{
				Connection.Open();
			}
			catch (SqliteException e)
			{
				throw new OracleException(e.Message, e);
			}
		}

		public void Dispose()
		{
			Connection.Dispose();
		}
	}

	public class OracleCommand : IDisposable
	{
		private readonly SqliteCommand _command;

		public OracleCommand(string commandText, OracleConnection connection)
		{
			_command = new SqliteCommand(commandText, connection.Connection);
		}

		public int CommandTimeout
		{
			get { return _command.CommandTimeout; }
			set { _command.CommandTimeout = value; }
		}

		public int ExecuteNonQuery()
		{
			try
			{
				return _command.ExecuteNonQuery();
			}
			catch (SqliteException e)
			{
				throw new OracleException(e.Message, e);
			}
		}

		public void Dispose()
		{
			_command.Dispose();
		}
	}
}
