using System;

namespace LandaLia
{
	/// <summary>
	/// The exception that is thrown when configuration setup is incorrect (insufficient access rights for required folders).
	/// </summary>
	public class ConfigurationAccessPermissionException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the ConfigurationAccessPermissionException class.
		/// </summary>
		public ConfigurationAccessPermissionException() : base(message)
		{}
		
		/// <summary>
		/// Message shown when the IIS account lacks full control of the conf and Pkg folders.
		/// </summary>
		private const string message = "Configuration setup error:\nWindows user account used by IIS has no \"full control\" access permission to the following folders: \n...\\Terrasoft.WebApp\\conf and ...\\Terrasoft.WebApp\\Terrasoft.Configuration\\Pkg.";
	}
}
