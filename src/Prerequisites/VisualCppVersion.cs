/*
 * Describes one known Visual C++ redistributable: its display name, architecture, version, and the
 * registry key whose presence marks it as installed.
 */
namespace LandaLia.Prerequisites
{
	public class VisualCppVersion
	{
		public string Name
		{
			get; set;
		}

		public string Configuration
		{
			get; set;
		}

		public string Version
		{
			get; set;
		}

		public string RegPath
		{ get; set; }
	}
}
