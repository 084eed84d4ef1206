/*
 * Process entry point; hands control straight to Main.Run under STAThread.
 */
using System;

namespace DeploymentSupport
{
	internal static class Program
	{
		[STAThread]
		public static void Main()
		{
			DeploymentSupport.Main.Run();
		}
	}
}
