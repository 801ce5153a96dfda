/*
 * Checks whether a named Visual C++ redistributable is installed. A fixed table lists
 * redistributables with their architecture, version and a key path under the Windows Installer
 * registry. The constructor keeps the entries whose key exists under HKEY_CLASSES_ROOT\Installer
 * in the 32-bit view, sorted by name in descending order. Check passes when one kept entry has
 * exactly the expected name, and ToString prints the expected name and each installed name on
 * indented lines.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace LandaLia.Prerequisites
{
	public class VisualCpp : BasePrerequisite
	{
		/// <summary>
		/// The 2005 to 2010 entries use Products keys and later ones use Dependencies keys. Check
		/// matches on Name alone, so the two 2012 x64 rows with different versions both satisfy the
		/// same expected name. Configuration and Version are not read in this class.
		/// </summary>
		List<VisualCppVersion> versions = new List<VisualCppVersion>
		{
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2005 Redistributable (x64)", Configuration = "x64", Version = "6.0.2900.2180", RegPath = @"Products\1af2a8da7e60d0b429d7e6453b3d0182" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2005 Redistributable (x86)", Configuration = "x86", Version = "6.0.2900.2180", RegPath = @"Products\c1c4f01781cc94c4c8fb1542c0981a2a" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2008 Redistributable (x64)", Configuration = "x64", Version = "9.0.30729.5677", RegPath = @"Products\67d6ecf5cd5fba732b8b22bac8de1b4d" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2008 Redistributable (x86)", Configuration = "x86", Version = "9.0.30729.5677", RegPath = @"Products\6e815eb96cce9a53884e7857c57002f0" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2010 Redistributable (x64)", Configuration = "x64", Version = "10.0.40219.325", RegPath = @"Products\1926e8d15d0bce53481466615f760a7f" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2010 Redistributable (x86)", Configuration = "x86", Version = "10.0.40219.325", RegPath = @"Products\1d5e3c0feda1e123187686fed06e995a" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2012 Redistributable (x86)", Configuration = "x86", Version = "11.0.60610.1", RegPath = @"Dependencies\{95716cce-fc71-413f-8ad5-56c2892d4b3a}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2012 Redistributable (x64)", Configuration = "x64", Version = "11.0.60610.1", RegPath = @"Dependencies\{a1909659-0a08-4554-8af1-2175904903a1}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2012 Redistributable (x64)", Configuration = "x64", Version = "11.0.61030.0", RegPath = @"Dependencies\{ca67548a-5ebe-413a-b50c-4b9ceb6d66c6}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2012 Redistributable (x86)", Configuration = "x86", Version = "11.0.61030.0", RegPath = @"Dependencies\{33d1fd90-4274-48a1-9bc1-97e33d9c2d6f}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2013 Redistributable (x64)", Configuration = "x64", Version = "12.0.30501.0", RegPath = @"Dependencies\{050d4fc8-5d48-4b8f-8972-47c82c46020f}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2013 Redistributable (x86)", Configuration = "x86", Version = "12.0.30501.0", RegPath = @"Dependencies\{f65db027-aff3-4070-886a-0d87064aabb1}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2015 Redistributable (x64)", Configuration = "x64", Version = "14.0.24215.1", RegPath = @"Dependencies\{d992c12e-cab2-426f-bde3-fb8c53950b0d}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2015 Redistributable (x86)", Configuration = "x86", Version = "14.0.24215.1", RegPath = @"Dependencies\{e2803110-78b3-4664-a479-3611a381656a}" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2017 Redistributable (x64)", Configuration = "x64", Version = "14.11.25325.0", RegPath = @"Dependencies\,,amd64,14.0,bundle" },
			new VisualCppVersion{ Name = @"Microsoft Visual C++ 2017 Redistributable (x86)", Configuration = "x86", Version = "14.11.25325.0", RegPath = @"Dependencies\,,x86,14.0,bundle" }
		};

		/// <summary>
		/// Filled once in the constructor, so registry changes made afterwards are not seen.
		/// </summary>
		public List<VisualCppVersion> ActualVersions
		{ get; private set; }

		public VisualCpp(string expected) : base(expected)
		{
			ActualVersions = GetVersions();
		}

		private List<VisualCppVersion> GetVersions()
		{
			using (var classesRootKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
			using (var installerKey = classesRootKey.OpenSubKey("Installer"))
			{
				// Each entry's key is opened only to test whether it exists, then disposed. ToList
				// runs the query inside the using block, while installerKey is still open.
				return versions.Where(v =>
				{
					using (var versionKey = installerKey.OpenSubKey(v.RegPath))
					{
						return versionKey != null;
					}
				}).OrderByDescending(v => v.Name).ToList();
			}
		}

		public override bool Check()
		{
			// The match is exact and case-sensitive, so the configured value must be a full table
			// name such as "Microsoft Visual C++ 2015 Redistributable (x64)".
			return ActualVersions.Any(actual => actual.Name.Equals(ExpectedVersion));
		}

		public override string ToString()
		{
			// Each installed name gets its own line, indented by two tabs. With nothing installed,
			// the actual section is empty.
			var actualVersion = string.Concat(ActualVersions.Select(v => string.Format("\n\t\t{0}", v.Name)));
			return string.Format("Visual C++ versions:\n\texpected\n\t\t{0}\n\tactual{1}", ExpectedVersion, actualVersion);
		}
	}
}
