using System;

namespace LandaLia
{
	/// <summary>
	/// The exception that is thrown when configuration setup is incorrect (app and DB located on different servers).
	/// </summary>
	public class ConfigurationDifferentDbServerException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the ConfigurationDifferentDbServerException class.
		/// </summary>
		public ConfigurationDifferentDbServerException() : base(message)
		{}

		private const string message = "Configuration setup error:\nThe database and application are located on\u00A0different servers.\nIn order to start the bpm'online update, please set\u00A0the following parameter\u00A0[loadFromRemoteSources]\u00A0=\u00A0 [true]\u00A0in\u00A0the\u00A0file:\n...\\Terrasoft.WebApp\\DesktopBin\\WorkspaceConsole\\Terrasoft.Tools.WorkspaceConsole.exe.config.";
	}
}
