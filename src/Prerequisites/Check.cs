/*
 * Runs the configured prerequisite checks. It first grants folder permissions, then reads the
 * items from the prerequisites config section. Each check is built by matching its type name in
 * the entry assembly and passing the expected version to its constructor. Each result is printed
 * in green or red, and ConfigurationPrerequisiteException is thrown if any check fails.
 */
using System.Linq;
using System.Reflection;

namespace LandaLia.Prerequisites
{
	public class Check
	{
		private static BasePrerequisite GetPrerequisite(string name, string version)
		{
			// Only the simple type name is matched, and the type needs a constructor that takes
			// one string.
			return (BasePrerequisite)System.Activator.CreateInstance(Assembly.GetEntryAssembly().GetTypes()
							.FirstOrDefault(t => string.Equals(t.Name, name)),
							new object[] { version });
		}

		private static PrerequisiteItems GetPrerequisites()
		{
			return PrerequisiteConfigSection.GetConfig().Items;
		}

		private static bool CheckPrerequisite(PrerequisiteItem item)
		{
			var prerequisite = GetPrerequisite(item.Name, item.Version);
			var success = false;
			try
			{
				success = prerequisite.Check();
				var color = success ? System.ConsoleColor.Green : System.ConsoleColor.Red;
				ExtendedConsole.WriteLineColor(string.Format("\t{0}", prerequisite.ToString()), color);
			}
			catch (System.Exception ex)
			{
				// An exception thrown inside Check counts as a failure, because success stays
				// false.
				ExtendedConsole.WriteLineError(string.Format("\t{0} exception: {1}", prerequisite.ToString(), ex.Message));
			}
			return success;
		}

		public static void CheckPrerequisites()
		{
			AccessPermisson.AllowFullControl();
			var prerequisites = GetPrerequisites().Cast<PrerequisiteItem>().ToList();
			if (prerequisites.Count == 0)
			{
				return;
			}
			ExtendedConsole.WriteLineInfo("Checking prerequisites:");
			bool result = true;
			// The &= keeps running every check after a failure, so all results are printed; true,
			// false, true gives false.
			prerequisites.ForEach(p => result &= CheckPrerequisite(p));

			if (!result)
			{
				throw new ConfigurationPrerequisiteException();
			}
			ExtendedConsole.WriteLineInfo(string.Empty);
		}
	}
}
