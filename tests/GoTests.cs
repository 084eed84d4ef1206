/*
 * Runs the Windows-version processors against a fake machine built fresh for each test, and checks
 * the batch files they leave in users' Startup folders. The static constructor points the registry
 * store at one temp folder for the whole process. Each instance makes its own root, maps
 * SystemDrive to it and clears HKLM SOFTWARE. Tests seed the registry and folders with Profiles
 * and AddIn, call Go, then read results back through Disk and the Assert helpers.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Registry and environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeploymentSupport.Tests
{
	/// <summary>
	/// Each test lays out its own machine: a temporary folder as the system drive, Mono's file-backed
	/// registry (one folder per process, emptied per test), the running user "me" and other users.
	/// The processors are then driven as Main.Run drives them.
	/// </summary>
	public class GoTests : IDisposable
	{
		private const string InstallBatch = "Finalize_CodeSMART_Install_DO_NOT_DELETE.BAT";
		private const string UninstallBatch = "Finalize_CodeSMART_Uninstall_DO_NOT_DELETE.BAT";
		private const string VistaStartup = "AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup";
		private const string XpStartup = "Start Menu\\Programs\\Startup";
		private const string AddInPath = "C:\\Program Files\\AddIn";
		private const string VsKey = "SOFTWARE\\Microsoft\\VisualStudio\\10.0";
		private const string VsInstallDir = "C:\\VS10\\Common7\\IDE\\";
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own random root under the
		/// temp folder.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		static GoTests()
		{
			// This is set in the static constructor so it is in place before any instance touches
			// Registry; the store is then shared by every test in the process.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		}

		public GoTests()
		{
			Directory.CreateDirectory(root);
			// With SystemDrive set to root, the %SystemDrive% prefixes written into
			// ProfileImagePath expand to folders under root.
			Environment.SetEnvironmentVariable("SystemDrive", root);
			// The false argument avoids an exception when SOFTWARE is absent; clearing it drops
			// keys left by an earlier test in the shared store.
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		private string Disk(string path)
		{
			// Paths are written with backslashes and mapped to the host separator, e.g.
			// "Users\\bob" becomes root/Users/bob on Linux.
			return Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Writes S-1-5-18 (with a Startup folder), "me" and the other users into ProfileList, and
		/// creates the Startup folder of each user in withStartup.
		/// </summary>
		private void Profiles(string usersFolder, string startup, string[] others, params string[] withStartup)
		{
			RegistryKey list = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList");
			// The system profile gets a real Startup folder so tests can show it stays empty even
			// though it exists.
			list.CreateSubKey("S-1-5-18").SetValue("ProfileImagePath", "%SystemDrive%\\Windows\\system32\\config\\systemprofile");
			Directory.CreateDirectory(Disk("Windows\\system32\\config\\systemprofile\\" + startup));
			string[] users = new[] { "me" }.Concat(others).ToArray();
			for (int i = 0; i < users.Length; i++)
			{
				// Users are numbered in order: "me" gets ...-1001, and with others {bob, alice}
				// bob gets ...-1002 and alice ...-1003.
				list.CreateSubKey("S-1-5-21-10-20-30-" + (1001 + i)).SetValue("ProfileImagePath", "%SystemDrive%\\" + usersFolder + "\\" + users[i]);
			}
			// "me" always gets a Startup folder; a user left out of withStartup has a profile
			// entry but no folder.
			foreach (string user in withStartup.Concat(new[] { "me" }))
			{
				Directory.CreateDirectory(Disk(usersFolder + "\\" + user + "\\" + startup));
			}
		}

		private void AddIn(string vsKey, string vsInstallDir)
		{
			Registry.LocalMachine.CreateSubKey("SOFTWARE\\SyvoRix\\CodeSMART 10").SetValue("InstallPath", AddInPath);
			Registry.LocalMachine.CreateSubKey(vsKey).SetValue("InstallDir", vsInstallDir);
		}

		/// <summary>Gives the processor the running user's AppData and Startup folders, then runs Go.</summary>
		private void Go(ProcessWindowsBase processor, string myAppData, string myStartup, bool bIsInstall)
		{
			// On Mono the ApplicationData folder comes from XDG_CONFIG_HOME, so this sets the
			// running user's AppData as the processor sees it.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root + "\\" + myAppData);
			// The path keeps backslashes, so paths the processor derives from it match the strings
			// asserted later.
			processor.m_sInteractiveUserStartupFolder = root + "\\" + myStartup;
			processor.Go(bIsInstall);
		}

		private void AssertInstallBatch(string startup, string vsInstallDir)
		{
			// ReadAllLines throws when the batch is missing, so this helper also asserts that the
			// file exists.
			string[] lines = File.ReadAllLines(Disk(startup + "\\" + InstallBatch));
			Assert.Contains("@\"" + AddInPath + "\\FixAddin.exe\"", lines);
			string[] vsix = lines.Where(l => l.Contains("VSIXInstaller")).ToArray();
			// Ten distinct installer lines are required; repeats of the same line don't count
			// twice.
			Assert.Equal(10, vsix.Distinct().Count());
			// Each line must run the installer from vsInstallDir, which ends in a backslash,
			// quietly on a .vsix directly under AddInPath.
			Assert.All(vsix, l => Assert.Matches("^@\"" + Regex(vsInstallDir) + "VSIXInstaller\\.exe\" /quiet \"" + Regex(AddInPath) + "\\\\[\\w.]+\\.vsix\"$", l));
			// The batch must end by deleting itself by its full backslash path under root.
			Assert.Contains("@del \"" + root + "\\" + startup + "\\" + InstallBatch + "\"", lines);
		}

		private static string Regex(string text)
		{
			// Escaping makes the backslashes and dots in paths match literally.
			return System.Text.RegularExpressions.Regex.Escape(text);
		}

		private void AssertEmpty(string folder)
		{
			// Only files count; subfolders are ignored.
			Assert.Empty(Directory.GetFiles(Disk(folder)));
		}

		[Fact]
		public void InstallVistaWritesBatchForEachOtherUser()
		{
			Profiles("Users", VistaStartup, new[] { "bob", "alice" }, "bob", "alice");
			AddIn(VsKey, VsInstallDir);
			// A pending uninstall batch in alice's folder should be removed by the install.
			File.WriteAllText(Disk("Users\\alice\\" + VistaStartup + "\\" + UninstallBatch), "");

			Go(new ProcessWinVista(), "Users\\me\\AppData\\Roaming", "Users\\me\\" + VistaStartup, true);

			AssertInstallBatch("Users\\bob\\" + VistaStartup, VsInstallDir);
			AssertInstallBatch("Users\\alice\\" + VistaStartup, VsInstallDir);
			Assert.False(File.Exists(Disk("Users\\alice\\" + VistaStartup + "\\" + UninstallBatch)));
			AssertEmpty("Users\\me\\" + VistaStartup);
			AssertEmpty("Windows\\system32\\config\\systemprofile\\" + VistaStartup);
		}

		[Fact]
		public void UninstallVistaDeletesPendingInstallBatch()
		{
			Profiles("Users", VistaStartup, new[] { "bob", "alice" }, "bob", "alice");
			AddIn(VsKey, VsInstallDir);
			File.WriteAllText(Disk("Users\\bob\\" + VistaStartup + "\\" + InstallBatch), "");

			// Uninstall should delete bob's pending install batch and write no new file into
			// either folder.
			Go(new ProcessWinVista(), "Users\\me\\AppData\\Roaming", "Users\\me\\" + VistaStartup, false);

			AssertEmpty("Users\\bob\\" + VistaStartup);
			AssertEmpty("Users\\alice\\" + VistaStartup);
		}

		[Fact]
		public void InstallXpUses32BitVisualStudioKey()
		{
			Profiles("Documents and Settings", XpStartup, new[] { "bob" }, "bob");
			// Only the Wow6432Node key exists, so the XP batch must take its installer folder from
			// there.
			AddIn("SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0", "C:\\VS10x86\\IDE\\");

			Go(new ProcessWinXP(), "Documents and Settings\\me\\Application Data", "Documents and Settings\\me\\" + XpStartup, true);

			AssertInstallBatch("Documents and Settings\\bob\\" + XpStartup, "C:\\VS10x86\\IDE\\");
			AssertEmpty("Documents and Settings\\me\\" + XpStartup);
		}

		[Fact]
		public void NothingIsWrittenWhenAppDataIsOutsideOwnProfile()
		{
			Profiles("Users", VistaStartup, new[] { "bob" }, "bob");
			AddIn(VsKey, VsInstallDir);

			// AppData lies under "Redirected" rather than the user's own profile folder, so no
			// batch may be written.
			Go(new ProcessWinVista(), "Redirected\\me\\AppData\\Roaming", "Users\\me\\" + VistaStartup, true);

			AssertEmpty("Users\\bob\\" + VistaStartup);
		}

		[Fact]
		public void InstallWritesNothingWithoutInstallPath()
		{
			Profiles("Users", VistaStartup, new[] { "bob" }, "bob");
			// The IDE key is present, but the add-in InstallPath key is not.
			Registry.LocalMachine.CreateSubKey(VsKey).SetValue("InstallDir", VsInstallDir);

			Go(new ProcessWinVista(), "Users\\me\\AppData\\Roaming", "Users\\me\\" + VistaStartup, true);

			AssertEmpty("Users\\bob\\" + VistaStartup);
		}

		[Fact]
		public void InstallSkipsUserWithoutStartupFolder()
		{
			// alice has a profile but no Startup folder; bob's batch must still be written.
			Profiles("Users", VistaStartup, new[] { "alice", "bob" }, "bob");
			AddIn(VsKey, VsInstallDir);

			Go(new ProcessWinVista(), "Users\\me\\AppData\\Roaming", "Users\\me\\" + VistaStartup, true);

			AssertInstallBatch("Users\\bob\\" + VistaStartup, VsInstallDir);
		}
	}
}
