/*
 * Reads the prerequisites section of the application configuration. When the section is absent it
 * returns an empty section, so callers get an empty item list rather than null.
 */
using System.Configuration;

namespace LandaLia.Prerequisites
{
	public class PrerequisiteConfigSection : System.Configuration.ConfigurationSection
	{
		public static PrerequisiteConfigSection GetConfig()
		{
			return (PrerequisiteConfigSection)ConfigurationManager.GetSection("prerequisites") ?? new PrerequisiteConfigSection();
		}

		/// <summary>
		/// The unnamed default collection lets items sit directly inside the section element.
		/// </summary>
		[System.Configuration.ConfigurationProperty("", IsDefaultCollection = true)]
		[ConfigurationCollection(typeof(PrerequisiteItem))]
        public PrerequisiteItems Items {
			get { return (PrerequisiteItems)base[""]; }
		}
	}
}
