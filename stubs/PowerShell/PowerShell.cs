// Stand-in for the PowerShell hosting library: only the members the updater calls. The pipeline
// runs in pwsh found on PATH: what pwsh prints is the result, each line it writes to standard
// error is an error record, and a non-zero exit code is thrown as a terminating error.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.Management.Automation
{
	public class PSObject
	{
		public PSObject(object baseObject)
		{
			BaseObject = baseObject;
		}

		public object BaseObject { get; }
	}

	public class ErrorRecord
	{
		public ErrorRecord(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; }
	}

	public class PSDataStreams
	{
		public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
	}

	public class PowerShell : IDisposable
	{
		private string _script = string.Empty;
		private readonly List<string> _commands = new List<string>();

		private PowerShell()
		{
		}

		public PSDataStreams Streams { get; } = new PSDataStreams();

		public static PowerShell Create()
		{
			return new PowerShell();
		}

		public PowerShell AddScript(string script)
		{
			_script = script;
			return this;
		}

		public PowerShell AddCommand(string command)
		{
			_commands.Add(command);
			return this;
		}

		public Collection<PSObject> Invoke()
		{
			// An error record is written as its message alone; a terminating one then ends pwsh
			// with exit code 1.
			var pipeline = string.Format("trap {{ [Console]::Error.WriteLine($_.Exception.Message); exit 1 }}\n& {{\n{0}\n}} 2>&1 | ForEach-Object {{ if ($_ -is [System.Management.Automation.ErrorRecord]) {{ [Console]::Error.WriteLine($_.Exception.Message) }} else {{ $_ }} }}{1}\n",
				_script, string.Concat(_commands.Select(command => " | " + command)));
			var scriptPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
			File.WriteAllText(scriptPath, pipeline);
			try
			{
				var startInfo = new ProcessStartInfo("pwsh", string.Format("-NoProfile -NonInteractive -File \"{0}\"", scriptPath))
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				startInfo.EnvironmentVariables["NO_COLOR"] = "1";
				using (var process = Process.Start(startInfo))
				{
					var error = process.StandardError.ReadToEndAsync();
					var output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					foreach (var line in error.Result.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)))
					{
						Streams.Error.Add(new ErrorRecord(new Exception(line.TrimEnd())));
					}
					if (process.ExitCode != 0)
					{
						throw new Exception(string.Format("pwsh exited with code {0}", process.ExitCode));
					}
					return new Collection<PSObject> { new PSObject(output) };
				}
			}
			finally
			{
				File.Delete(scriptPath);
			}
		}

		public void Dispose()
		{
		}
	}
}
