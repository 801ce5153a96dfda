/*
 * Grants full control on two folders under the updater's web root to the current Windows account
 * and the IIS_IUSRS group. GetPaths and GetUsers build the folder and account lists.
 * AllowFullControl pairs every folder with every account. AddAccessRule creates a missing folder,
 * then appends one inheritable allow rule to that folder's access control list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LandaLia.Prerequisites
{
	public static class AccessPermisson
	{
		private static IEnumerable<string> GetPaths()
		{
			var webRootDirectory = Program.updater.WebRootDirectory;
			// These paths are relative; Path.Combine joins each one onto the web root.
			string[] folders = new string[] { @"Terrasoft.WebApp\conf", @"Terrasoft.WebApp\Terrasoft.Configuration\Pkg" };
			return folders.Select(dir => Path.Combine(webRootDirectory, dir));
		}

		private static IEnumerable<string> GetUsers()
		{
			var currentUser = WindowsIdentity.GetCurrent().Name;
			return new[] { currentUser, "IIS_IUSRS" };
		}

		private static void AddAccessRule(string path, string userName, FileSystemRights rights, AccessControlType type)
		{
			try
			{
				// A missing folder is created first, so the rule can be attached to it.
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				var securityInfo = Directory.GetAccessControl(path);
				// The rule is inherited by the files and subfolders inside the folder.
				var accessRule = new FileSystemAccessRule(userName, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type);
				securityInfo.AddAccessRule(accessRule);
				Directory.SetAccessControl(path, securityInfo);
			}
			catch (Exception e)
			{
				// A failure is only printed. The other folder and account pairs still get their
				// rules.
				ExtendedConsole.WriteLineError(string.Format("\tAdd access rule exception: {0}", e.Message));
			}
		}

		public static void AllowFullControl()
		{
			var paths = GetPaths();			
			var users = GetUsers();
			// This is a cross product, so 2 paths and 2 accounts give 4 calls to AddAccessRule.
			foreach (var accessRule in paths.SelectMany(path => users, (path, user) => new { path, user }))
			{
				AddAccessRule(accessRule.path, accessRule.user, FileSystemRights.FullControl, AccessControlType.Allow);
			}
		}
	}
}
