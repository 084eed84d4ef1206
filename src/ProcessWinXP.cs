/*
 * Builds profile paths for the per-profile layout, where application data and Startup sit directly
 * under the profile root. Go copies from the running user's own folders the parts that follow the
 * profile root. It then lets the base class scan the profiles and write a batch file for each
 * other profile. Both suffixes must be set before ReadProfiles.
 */
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;

namespace DeploymentSupport
{
	public class ProcessWinXP : ProcessWindowsBase
	{
		private string sApplicationDataFolderSuffix;
		private string sStartupFolderSuffix;
		public ProcessWinXP()
		{
		}

		internal override string GetStartupFolderFromProfile(string ProfilePath)
		{
			return ProfilePath + "\\" + sStartupFolderSuffix;
		}

		internal override string GetApplicationDataFolderFromProfile(string ProfilePath)
		{
			return ProfilePath + "\\" + sApplicationDataFolderSuffix;
		}

		public override void Go(bool bIsInstall)
		{
			int iPos1;
			int iPos2;
			int iPos3;
			string sMyProfileApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			iPos1 = sMyProfileApplicationData.LastIndexOf("\\");
			sApplicationDataFolderSuffix = sMyProfileApplicationData.Substring(checked(iPos1 + 1));
			iPos1 = m_sInteractiveUserStartupFolder.LastIndexOf("\\");
			iPos2 = m_sInteractiveUserStartupFolder.LastIndexOf("\\", checked(iPos1 - 1));
			iPos3 = m_sInteractiveUserStartupFolder.LastIndexOf("\\", checked(iPos2 - 1));
			sStartupFolderSuffix = m_sInteractiveUserStartupFolder.Substring(checked(iPos3 + 1));
			if (!ReadProfiles())
			{
				return;
			}
			// Stops unless the running user's profile was matched in the expected layout.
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
