/*
 * Base for checks that compare an installed component with a configured expected version:
 * subclasses fill ActualVersion and decide the outcome in Check.
 */
namespace LandaLia.Prerequisites
{
	public abstract class BasePrerequisite
	{
		public const string notAvailableVersion = "<not available>";

		public abstract bool Check();

		public string ActualVersion
		{ get; set; }

		public string ExpectedVersion
		{ get; set; }

		public BasePrerequisite(string expectedVersion)
		{
			ExpectedVersion = expectedVersion;
		}
	}
}
