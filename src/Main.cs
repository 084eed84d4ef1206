/*
 * Reads a single /install or /uninstall switch, compared case-insensitively, and hands it to the
 * processor for the running OS. Any other switch, or any other argument count, ends the run
 * silently.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Windows.Forms;
using Conversions = Microsoft.VisualBasic.CompilerServices.Conversions;
using Microsoft.Win32;

namespace DeploymentSupport
{
	[StandardModule]
	internal sealed class Main
	{
		[STAThread]
		public static void Run()
		{
			bool bIsInstall;
			string[] arguments = Environment.GetCommandLineArgs();
			// Element 0 is the program path, so a length of 2 means exactly one switch.
			if (arguments.Length == 2)
			{
				ProcessWindowsBase processor;
				string sArgument1 = arguments[1].ToLower();
				if (Operators.CompareString(sArgument1, "/install", false) == 0)
				{
					bIsInstall = true;
				}
				else
				{
					if (Operators.CompareString(sArgument1, "/uninstall", false) != 0)
					{
						return;
					}
					bIsInstall = false;
				}
				// Major version 6 and above gets the AppData\Roaming profile layout.
				if (Environment.OSVersion.Version.Major >= 6)
				{
					processor = new ProcessWinVista();
				}
				else
				{
					processor = new ProcessWinXP();
				}
				processor.Go(bIsInstall);
			}
		}
	}
}
