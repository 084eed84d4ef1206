/*
 * Shared install and uninstall flow. The constructor reads two install directories from HKLM and
 * takes the running user's Startup folder. ReadProfiles walks the machine's profile list: it
 * collects every profile whose derived Startup folder differs from the running user's, and flags
 * when the running user's own profile is found in the expected layout. PerformInstallTasks and
 * PerformUninstallTasks then write a batch file into each collected profile's Startup folder, so
 * it runs when that user next logs on. Subclasses supply the path derivation and must prepare it
 * before ReadProfiles.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Windows.Forms;
using Conversions = Microsoft.VisualBasic.CompilerServices.Conversions;
using Microsoft.Win32;

namespace DeploymentSupport
{
	public abstract class ProcessWindowsBase
	{
		/// <summary>
		/// Serves two roles: the source of the subclass suffixes, and the key that picks out the
		/// running user's own profile in ReadProfiles.
		/// </summary>
		internal string m_sInteractiveUserStartupFolder;
		/// <summary>
		/// Stays null until ReadProfiles collects a first profile, and both Perform methods treat
		/// null as no work.
		/// </summary>
		internal string[] m_sProfileImagePaths;
		/// <summary>
		/// Set true only inside ReadProfiles. While false, Go returns before any batch file is
		/// written.
		/// </summary>
		internal bool m_bLocalSettingsNotCustomized;
		/// <summary>
		/// Stays empty when the key or value is absent, and then no install batch is written.
		/// </summary>
		private string sCsInstallPath;
		private string sVsInstallPath;
		public abstract void Go(bool bIsInstall);
		internal abstract string GetStartupFolderFromProfile(string ProfilePath);
		internal abstract string GetApplicationDataFolderFromProfile(string ProfilePath);
		public ProcessWindowsBase()
		{
			m_sProfileImagePaths = null;
			m_bLocalSettingsNotCustomized = false;
			sCsInstallPath = string.Empty;
			sVsInstallPath = string.Empty;
			// OpenSubKey returns null for a missing key, so GetValue then throws and the catch
			// leaves the path empty.
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SyvoRix\\CodeSMART 10");
			try
			{
				sCsInstallPath = Conversions.ToString(regKey.GetValue("InstallPath", ""));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			if (regKey != null)
			{
				regKey.Close();
			}
			// Falls back to the Wow6432Node view, where 32-bit registrations appear to a 64-bit
			// process.
			regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\10.0");
			if (regKey == null)
			{
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0");
			}
			try
			{
				// This value is later joined directly to "VSIXInstaller.exe" with no separator
				// added.
				sVsInstallPath = Conversions.ToString(regKey.GetValue("InstallDir", ""));
			}
			catch (Exception ex2)
			{
				ProjectData.SetProjectError(ex2);
				ProjectData.ClearProjectError();
			}
			if (regKey != null)
			{
				regKey.Close();
			}
			m_sInteractiveUserStartupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
		}

		internal bool ReadProfiles()
		{
			int iLoopSids;
			int iCount;
			RegistryKey regKey;
			try
			{
				// A missing key gives null here, and GetSubKeyNames then throws, so that case also
				// returns false.
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
				return false;
			}
			string[] sUserSids;
			try
			{
				sUserSids = regKey.GetSubKeyNames();
			}
			catch (Exception ex2)
			{
				ProjectData.SetProjectError(ex2);
				ProjectData.ClearProjectError();
				return false;
			}
			// No profiles at all counts as failure, so Go stops.
			if (sUserSids.Length == 0)
			{
				regKey.Close();
				return false;
			}
			iCount = -1;
			for (iLoopSids = sUserSids.GetLowerBound(0); iLoopSids <= sUserSids.GetUpperBound(0); iLoopSids = checked(iLoopSids + 1))
			{
				// Skips names of 8 characters or fewer, such as "S-1-5-18", "S-1-5-19" and
				// "S-1-5-20".
				if (sUserSids[iLoopSids].Length > 8)
				{
					string sProfileImagePath_Item = "";
					RegistryKey regKeyCurrentSid = regKey.OpenSubKey(sUserSids[iLoopSids]);
					try
					{
						// A subkey that failed to open leaves the path empty, and the profile is
						// skipped.
						sProfileImagePath_Item = Conversions.ToString(regKeyCurrentSid.GetValue("ProfileImagePath", ""));
					}
					catch (Exception ex3)
					{
						ProjectData.SetProjectError(ex3);
						ProjectData.ClearProjectError();
					}
					if (regKeyCurrentSid != null)
					{
						regKeyCurrentSid.Close();
					}
					if (sProfileImagePath_Item.Length > 0)
					{
						// Stored paths may contain variables such as %SystemDrive%, which must be
						// expanded before they are compared or used on disk.
						sProfileImagePath_Item = Environment.ExpandEnvironmentVariables(sProfileImagePath_Item);
						// Both sides are lowercased, so a match ignores case. A match means this
						// entry is the running user's own profile.
						if (!GetStartupFolderFromProfile(sProfileImagePath_Item).ToLower().Equals(m_sInteractiveUserStartupFolder.ToLower()))
						{
							iCount = checked(iCount + 1);
							// Grows the array by one, keeping its contents. Because iCount starts
							// at -1, the first hit gives a length of 1.
							m_sProfileImagePaths = (string[])Utils.CopyArray(m_sProfileImagePaths, new string[checked(iCount + 1)]);
							m_sProfileImagePaths[iCount] = sProfileImagePath_Item;
						}
						else
						{
							string sApplicationDataFolderForMyProfile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
							// Confirms that the running user's application data lies under this
							// profile root, i.e. the derived paths are valid for this machine.
							if (sApplicationDataFolderForMyProfile.ToLower().StartsWith(sProfileImagePath_Item.ToLower()))
							{
								m_bLocalSettingsNotCustomized = true;
							}
						}
					}
				}
			}
			regKey.Close();
			// Returns true even when no other profile was collected, in which case
			// m_sProfileImagePaths stays null.
			return true;
		}

		internal void WriteInstallBatchToProfile(string sProfileFolder)
		{
			// Without the add-in install path the batch could not name its tools, so nothing is
			// written.
			if (sCsInstallPath.Length == 0)
			{
				return;
			}
			string[] sAddInFileNames;
			int iLoopFiles;
			string sStartupFolderForThisProfile = GetStartupFolderFromProfile(sProfileFolder);
			// Removes any pending uninstall batch, so it cannot run alongside the new install
			// batch. A failed delete is ignored.
			if (File.Exists(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Uninstall_DO_NOT_DELETE.BAT"))
			{
				try
				{
					File.Delete(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Uninstall_DO_NOT_DELETE.BAT");
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
			}
			StreamWriter writer;
			try
			{
				// CreateText replaces an existing file. If it fails, for example because the
				// folder is missing, this profile is skipped.
				writer = File.CreateText(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Install_DO_NOT_DELETE.BAT");
			}
			catch (Exception exception1)
			{
				ProjectData.SetProjectError(exception1);
				ProjectData.ClearProjectError();
				return;
			}
			writer.WriteLine("@rem * PLEASE DO NOT DELETE THIS FILE. If curious, read on:");
			writer.WriteLine("@rem");
			writer.WriteLine("@echo * This file is used to finalize the 'CodeSMART 10' install process on");
			writer.WriteLine("@echo * this user account. What it does is register CodeSMART with Visual");
			writer.WriteLine("@echo * Studio 2010 on this user account (unfortunately this job could not");
			writer.WriteLine("@echo * be done from the administrative account the install was originally");
			writer.WriteLine("@echo * run from).");
			writer.WriteLine("@echo.");
			writer.WriteLine("@\"" + sCsInstallPath + "\\FixAddin.exe\"");
			writer.WriteLine("");
			sAddInFileNames = new string[]
			{
				"SyvoRix.VS10X.CS10Support.vsix",
				"SyvoRix.VS10X.CodeMap.vsix",
				"SyvoRix.VS10X.CollapseAllProjects.vsix",
				"SyvoRix.VS10X.CodeMarker.vsix",
				"SyvoRix.VS10X.EditorViewEnhancer.vsix",
				"SyvoRix.VS10X.InsertDebugNames.vsix",
				"SyvoRix.VS10X.MethodBlockMarker.vsix",
				"SyvoRix.VS10X.ScrollMap.vsix",
				"SyvoRix.VS10X.SelectionPopup.vsix",
				"SyvoRix.VS10X.SuperCopyPaste.vsix"
			};
			for (iLoopFiles = sAddInFileNames.GetLowerBound(0); iLoopFiles <= sAddInFileNames.GetUpperBound(0); iLoopFiles = checked(iLoopFiles + 1))
			{
				// Each line has the form @"<InstallDir>VSIXInstaller.exe" /quiet
				// "<InstallPath>\<name>.vsix".
				writer.WriteLine(string.Format("@\"{0}{1}\" /quiet \"{2}\\{3}\"", sVsInstallPath, "VSIXInstaller.exe", sCsInstallPath, sAddInFileNames[iLoopFiles]));
				writer.WriteLine("");
			}
			// The batch deletes itself as its last action, so it runs only at one logon.
			writer.WriteLine("@del \"" + sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Install_DO_NOT_DELETE.BAT\"");
			writer.WriteLine("");
			writer.WriteLine("@echo * Finished. Thank you and enjoy using CodeSMART.");
			writer.Flush();
			writer.Close();
		}

		internal void WriteUninstallBatchToProfile(string ProfilePath)
		{
			bool bMarkerFound;
			string sAccountUninstallerFolder;
			string sApplicationDataFolder;
			string[] sFiles;
			string[] sAddInFileNames;
			string sStartupFolderForThisProfile = GetStartupFolderFromProfile(ProfilePath);
			// An install batch that never ran is simply removed. Only otherwise is an uninstall
			// batch considered.
			if (File.Exists(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Install_DO_NOT_DELETE.BAT"))
			{
				try
				{
					File.Delete(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Install_DO_NOT_DELETE.BAT");
				}
				catch (Exception ex2)
				{
					ProjectData.SetProjectError(ex2);
					ProjectData.ClearProjectError();
				}
			}
			else
			{
				sAccountUninstallerFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "\\SyvoRix Shared\\Account Uninstaller - CodeSMART 10";
				sApplicationDataFolder = GetApplicationDataFolderFromProfile(ProfilePath) + "\\SyvoRix\\CodeSMART 10";
				sFiles = null;
				string sFile;
				try
				{
					// A missing folder throws. The catch leaves sFiles null, so no marker is
					// found.
					sFiles = Directory.GetFiles(sApplicationDataFolder);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				bMarkerFound = false;
				if (sFiles != null && sFiles.Length > 0)
				{
					for (int iLoopApplicationData = sFiles.GetLowerBound(0); iLoopApplicationData <= sFiles.GetUpperBound(0); iLoopApplicationData = checked(iLoopApplicationData + 1))
					{
						sFile = sFiles[iLoopApplicationData].ToLower();
						// Lowercases both sides, so the marker file name matches regardless of
						// case.
						if (Operators.CompareString(sFile, sApplicationDataFolder.ToLower() + "\\please_do_not_delete_10.0.txt", false) == 0)
						{
							bMarkerFound = true;
						}
					}
				}
				// The uninstall batch is written only when the marker file exists in this
				// profile's application-data folder.
				if (bMarkerFound)
				{
					StreamWriter writer;
					try
					{
						writer = File.CreateText(sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Uninstall_DO_NOT_DELETE.BAT");
					}
					catch (Exception exception1)
					{
						ProjectData.SetProjectError(exception1);
						ProjectData.ClearProjectError();
						return;
					}
					writer.WriteLine("@rem * PLEASE DO NOT DELETE THIS FILE. If curious, read on:");
					writer.WriteLine("@rem");
					writer.WriteLine("@echo * This file is used to finalize the 'CodeSMART 10' uninstall process on");
					writer.WriteLine("@echo * this user account. What it does is delete the commands added by CodeSMART");
					writer.WriteLine("@echo * to Visual Studio 2010 on this account and also unregister CodeSMART");
					writer.WriteLine("@echo * as an add-in (these tasks unfortunately could not be done from the");
					writer.WriteLine("@echo * administrative account the uninstall run on).");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo * While we could have done all steps in this batch file without showing");
					writer.WriteLine("@echo * you this, we considered it to be polite letting you know what is going");
					writer.WriteLine("@echo * to happen...");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo * * * * *   PLEASE ALLOW FOR THIS TO CONTINUE  * * * * *");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo.");
					// The batch waits here for a key press before it runs any removal command.
					writer.WriteLine("@pause");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo * Thank you. We will proceed and let you know when it's done.");
					writer.WriteLine("@echo.");
					if (bMarkerFound)
					{
						writer.WriteLine("@\"" + sAccountUninstallerFolder + "\\CommandAssist10_DO_NOT_DELETE.exe\" /devenv100 /remove");
						sAddInFileNames = new string[]
						{
							"SyvoRix.VS10X.CS10Support.vsix",
							"SyvoRix.VS10X.CodeMap.vsix",
							"SyvoRix.VS10X.CollapseAllProjects.vsix",
							"SyvoRix.VS10X.CodeMarker.vsix",
							"SyvoRix.VS10X.EditorViewEnhancer.vsix",
							"SyvoRix.VS10X.InsertDebugNames.vsix",
							"SyvoRix.VS10X.MethodBlockMarker.vsix",
							"SyvoRix.VS10X.ScrollMap.vsix",
							"SyvoRix.VS10X.SelectionPopup.vsix",
							"SyvoRix.VS10X.SuperCopyPaste.vsix"
						};
						for (int iLoopUninstall = sAddInFileNames.GetLowerBound(0); iLoopUninstall <= sAddInFileNames.GetUpperBound(0); iLoopUninstall = checked(iLoopUninstall + 1))
						{
							// Same form as the install lines, with /uninstall added before the
							// package path.
							writer.WriteLine(string.Format("@\"{0}{1}\" /quiet /uninstall \"{2}\\{3}\"", sVsInstallPath, "VSIXInstaller.exe", sCsInstallPath, sAddInFileNames[iLoopUninstall]));
							writer.WriteLine("");
						}
					}
					// Self-deletes, so the batch runs only at one logon.
					writer.WriteLine("@del \"" + sStartupFolderForThisProfile + "\\Finalize_CodeSMART_Uninstall_DO_NOT_DELETE.BAT\"");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo * Finished. Thank you again.");
					writer.WriteLine("@echo.");
					writer.WriteLine("@echo Press any key to close this window...");
					writer.WriteLine("@echo off");
					writer.WriteLine("@pause");
					writer.Flush();
					writer.Close();
				}
			}
		}

		internal void PerformUninstallTasks()
		{
			// Null when ReadProfiles collected no other profile.
			if (m_sProfileImagePaths == null)
			{
				return;
			}
			int iLower = m_sProfileImagePaths.GetLowerBound(0);
			int iUpper = m_sProfileImagePaths.GetUpperBound(0);
			for (int iLoop = iLower; iLoop <= iUpper; iLoop = checked(iLoop + 1))
			{
				WriteUninstallBatchToProfile(m_sProfileImagePaths[iLoop]);
			}
		}

		internal void PerformInstallTasks()
		{
			// Null when ReadProfiles collected no other profile, so no batch is written.
			if (m_sProfileImagePaths == null)
			{
				return;
			}
			int iLower = m_sProfileImagePaths.GetLowerBound(0);
			int iUpper = m_sProfileImagePaths.GetUpperBound(0);
			for (int iLoop = iLower; iLoop <= iUpper; iLoop = checked(iLoop + 1))
			{
				WriteInstallBatchToProfile(m_sProfileImagePaths[iLoop]);
			}
		}
	}
}
