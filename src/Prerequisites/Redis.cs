/*
 * Checks the installed Redis server against an expected version. It runs redis-server.exe -v from
 * a fixed install folder and parses the output into RedisVersion values. A missing executable
 * yields the not-available version.
 */
using System.Diagnostics;
using System.IO;

namespace LandaLia.Prerequisites
{
	class Redis : BasePrerequisite
	{
		string folderPath = @"C:\Program Files\Redis";
		string fileName = "redis-server.exe";

		private string filePath;		
		/// <summary>
		/// Builds the path on first use and caches it in filePath.
		/// </summary>
		private string FilePath
		{
			get
			{
				if (string.IsNullOrWhiteSpace(filePath))
				{
					return filePath = Path.Combine(folderPath, fileName);
				}
				return filePath;
			}
		}

		/// <summary>
		/// These hide the base string properties. The base ActualVersion stays unset, the base
		/// ExpectedVersion holds the raw string, and ToString prints these typed ones.
		/// </summary>
		public RedisVersion ActualVersion
		{
			get; set;
		}

		public RedisVersion ExpectedVersion
		{
			get; set;
		}

		public Redis(string expected) : base(expected)
		{
			var actual = GetVersionString();
			ActualVersion = new RedisVersion(actual);
			ExpectedVersion = new RedisVersion(expected);
		}

		private string GetVersionString()
		{
			if (!File.Exists(FilePath))
			{
				return null;
			}
			using (Process p = new Process())
			{
				p.StartInfo = new ProcessStartInfo
				{
					FileName = FilePath,
					Arguments = "-v",
					UseShellExecute = false,
					RedirectStandardOutput = true,
				};
				p.Start();
				// The process is awaited before its output is read. The "Redis server" prefix is
				// then cut off, leaving the key=value tokens that RedisVersion parses.
				p.WaitForExit();
				return p.StandardOutput.ReadToEnd().Trim().Remove(0, "Redis server".Length);
			}
		}

		public override bool Check()
		{
			// True when the actual version is at least the expected one.
			return ActualVersion.CompareTo(ExpectedVersion) >= 0;
		}

		public override string ToString()
		{
			return string.Format("Redis server version: expected {0}, actual {1}", ExpectedVersion, ActualVersion);
		}
	}
}
