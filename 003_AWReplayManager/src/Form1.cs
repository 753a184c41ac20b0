/*
 * Launches ArenaWars with the /ReplayManager argument, showing an error box if starting the
 * process throws.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace AWReplayManager
{
	public class Form1
	{
		[STAThread]
		private static void Main()
		{
			try
			{
				Process.Start("ArenaWars", "/ReplayManager");
			}
			catch(Exception e)
			{
				// Every exception lands here, not only a missing file, so the exception message is
				// appended to show the actual cause.
				MessageBox.Show("ArenaWars.exe not found, must be in same directory!\n" +
					"Error: " + e.Message, "AWReplayManager - Fatal Error");
			}
		}
	}
}
