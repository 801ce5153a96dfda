/*
 * Maps each add element of the prerequisites section to a PrerequisiteItem, where both name and
 * version must be present; the collection uses the name as the key that identifies each item.
 */
using System.Configuration;

namespace LandaLia.Prerequisites
{
	/// <summary>
	/// The &lt;add name="..." version="..."/&gt; items of the prerequisites section.
	/// </summary>
	public class PrerequisiteItems : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new PrerequisiteItem();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((PrerequisiteItem)element).Name;
		}
	}

	public class PrerequisiteItem : ConfigurationElement
	{
		[ConfigurationProperty("name", IsRequired = true, IsKey = true)]
		public string Name => (string)base["name"];

		[ConfigurationProperty("version", IsRequired = true)]
		public string Version => (string)base["version"];
	}
}
