/*
 * Holds the major and minor parts of a Redis version parsed from the server's -v output, and
 * orders versions numerically by those two parts.
 */
using System;
using System.Linq;

namespace LandaLia.Prerequisites
{
	public class RedisVersion : IComparable
	{
		public string MajorVersion { get;	set; }

		public string MinorVersion { get; set; }

		public RedisVersion(string versionString)
		{
			// Empty input, as when no executable was found, prints as "<not available>." and
			// compares as 0.0.
			if (string.IsNullOrWhiteSpace(versionString))
			{
				MajorVersion = BasePrerequisite.notAvailableVersion;
				MinorVersion = string.Empty;
				return;
			}
			// Splits on whitespace into key=value tokens. For example, "v=3.0.504 bits=64" gives v
			// mapped to 3.0.504, so major is 3, minor is 0, and the patch part is dropped.
			var versionInfo = versionString.Split().Where(p => !string.IsNullOrWhiteSpace(p))
							.Select(p => {
								var key_value = p.Split('=');
								return new {
									Key = key_value[0],
									Value = key_value[1],
								};
							}).ToDictionary(k => k.Key, v => v.Value);
			var	version = versionInfo["v"].Split('.');
			MajorVersion = version[0];
			MinorVersion = version[1];
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}", MajorVersion, MinorVersion);
		}

		public int CompareTo(Object obj)
		{
			if (obj == null)
			{
				// A null or a value that is not a RedisVersion sorts before this version.
				return 1;
			}
			var otherVersion = obj as RedisVersion;
			if (otherVersion == null)
			{
				return 1;
			}
			// Versions compare as numbers, so 10 is newer than 9; a part that is not a number,
			// such as the not-available mark, counts as 0.
			int.TryParse(MajorVersion, out var major);
			int.TryParse(otherVersion.MajorVersion, out var otherMajor);
			int.TryParse(MinorVersion, out var minor);
			int.TryParse(otherVersion.MinorVersion, out var otherMinor);
			var compareMajor = major.CompareTo(otherMajor);
			return compareMajor != 0 ? compareMajor : minor.CompareTo(otherMinor);
		}
	}
}
