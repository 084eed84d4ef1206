/*
 * Builds profile paths for the AppData\Roaming layout. Go first cuts a Startup-folder suffix from
 * the running user's own Startup path. It then has the base class scan every profile and write a
 * batch file into each other user's Startup folder. The suffix must be set before ReadProfiles,
 * because ReadProfiles calls GetStartupFolderFromProfile.
 */
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;

namespace DeploymentSupport
{
	public class ProcessWinVista : ProcessWindowsBase
	{
		private string sStartupFolderSuffix;
		private const string S_MICROSOFT_WINDOWS = "\\Microsoft\\Windows\\";
		public ProcessWinVista()
		{
		}

		internal override string GetStartupFolderFromProfile(string ProfilePath)
		{
			return GetApplicationDataFolderFromProfile(ProfilePath) + S_MICROSOFT_WINDOWS + sStartupFolderSuffix;
		}

		internal override string GetApplicationDataFolderFromProfile(string ProfilePath)
		{
			return ProfilePath + "\\AppData\\Roaming";
		}

		public override void Go(bool bIsInstall)
		{
			int iPos = m_sInteractiveUserStartupFolder.IndexOf(S_MICROSOFT_WINDOWS);
			sStartupFolderSuffix = m_sInteractiveUserStartupFolder.Substring(checked(iPos + S_MICROSOFT_WINDOWS.Length));
			if (!ReadProfiles())
			{
				return;
			}
			// Stops unless ReadProfiles found the running user's profile with AppData under its
			// profile root.
			if (!m_bLocalSettingsNotCustomized)
			{
				return;
			}
			if (!bIsInstall)
			{
				PerformUninstallTasks();
			}
			else
			{
				PerformInstallTasks();
			}
		}
	}
}
