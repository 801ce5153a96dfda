using System;

namespace LandaLia
{
	/// <summary>
	/// The exception that is thrown when configuration setup is incorrect (outdated versions of the installed components).
	/// </summary>
	public class ConfigurationPrerequisiteException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the ConfigurationPrerequisiteException class.
		/// </summary>
		public ConfigurationPrerequisiteException() : base(message)
		{}

		/// <summary>
		/// Kept as a constant because the base constructor call needs a compile-time value.
		/// </summary>
		private const string message = "Configuration setup error:\nInstalled components/software have an outdated version.\nIn order to start the bpm'online update, please upgrade it.";
	}
}
