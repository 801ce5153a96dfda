/*
 * Checks the installed .NET Framework 4.x release against a required version. The constructor
 * reads the numeric Release value from the 32-bit local machine registry view and maps it to a
 * version name through a release table. It also finds the lowest release number listed for the
 * expected version. Check passes when the installed release is at least that number.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace LandaLia.Prerequisites
{
	public class NetFramework : BasePrerequisite
	{
		private const string regPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

		public string ActualRelease
		{ get; private set; }

		public string ExpectedRelease
		{ get; private set; }

		/// <summary>
		/// Maps release numbers to version names. Several releases share one name, such as 461808
		/// and 461814 for 4.7.2.
		/// </summary>
		Dictionary<string, string> versions = new Dictionary<string, string>
		{
			{ "461814", "4.7.2" },
			{ "461808", "4.7.2" },
			{ "461310", "4.7.1" },
			{ "461308", "4.7.1" },
			{ "460805", "4.7" },
			{ "460798", "4.7" },
			{ "394806", "4.6.2" },
			{ "394802", "4.6.2" },
			{ "394757", "4.6.2 Preview" },
			{ "394748", "4.6.2 Preview" },
			{ "394747", "4.6.2 Preview" },
			{ "394271", "4.6.1" },
			{ "394254", "4.6.1" },
			{ "393297", "4.6" },
			{ "393295", "4.6" },
			{ "393292", "4.6 RC2" },
			{ "393273", "4.6 RC1" },
			{ "381029", "4.6 Preview" },
			{ "379893", "4.5.2" },
			{ "378675", "4.5.1" },
			{ "378389", "4.5" }
		};

		public NetFramework(string expectedVersion): base(expectedVersion)
		{
			ActualRelease = GetActualRelease();
			ActualVersion = GetVersionFromRelease(ActualRelease);
			// The lowest release of the expected version; "0" when the version is not in the table,
			// which makes Check always fail.
			ExpectedRelease = versions.Where(v => v.Value.Equals(ExpectedVersion)).OrderBy(v => v.Key).FirstOrDefault().Key ?? "0";
		}

		private string GetActualRelease()
		{
			using (var ndpKey =  RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(regPath))
			{
				return ndpKey?.GetValue("Release").ToString();
			}
		}

		private string GetVersionFromRelease(string release)
		{
			string version;
			// An unknown release leaves version null here.
			versions.TryGetValue(release, out version);
			if (string.IsNullOrEmpty(version))
			{
				// Keys are parsed as int to find the highest one, 461814.
				var maxKey = versions.Keys.Max(int.Parse).ToString();
				// The release is compared as text. For example, 528040 orders after 461814, so it
				// shows as "4.7.2+".
				if (string.Compare(release, maxKey) > 0)
				{
					version = string.Format("{0}+", versions[maxKey]);
				}
			}
			return version;
		}

		public override bool Check()
		{
			var expectedReleaseInt = int.Parse(ExpectedRelease);
			// Example: an expected 4.7 gives release 460798, so an installed 461808 passes and
			// 394806 fails.
			return int.Parse(ActualRelease) >= expectedReleaseInt && expectedReleaseInt != 0;
		}

		public override string ToString()
		{
			return string.Format(".NET Framework version: expected {0}, actual {1}", ExpectedVersion, ActualVersion);
		}
	}
}
