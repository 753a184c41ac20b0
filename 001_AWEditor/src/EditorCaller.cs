/*
 * Starts ArenaWars.exe in editor mode, passing an optional file path argument. If the current
 * directory lacks the executable and both DLLs, it searches parent directories and then a registry
 * install directory, and shows an error if neither works.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AWEditor
{
	public class EditorCaller
	{
		/// <summary>
		/// Returns the text before the last backslash, so "C:\Games\AW" gives "C:\Games", then
		/// "C:", then "", which ends the upward search in Main.
		/// </summary>
		public static string GetDirectory(string pathFile)
		{
			if (pathFile == null)
				return "";
			int index = pathFile.LastIndexOf("\\");
			if((index >= 0) && (index < pathFile.Length))
				return pathFile.Substring(0, index);
			return "";
		}

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				if(!(File.Exists("ArenaWars.exe")&&File.Exists("dalvaNix.dll")&&File.Exists("dalvaNixHelper.dll")))
				{
					string curdir = Directory.GetCurrentDirectory();
					bool found = false;
					while(curdir.Length > 0)
					{
						curdir = GetDirectory(curdir);
						if(curdir.Length == 0)
							break;
						// The working directory is changed in place, so the relative
						// "ArenaWars.exe" later resolves against the found folder.
						Directory.SetCurrentDirectory(curdir);
						if(File.Exists("ArenaWars.exe") && File.Exists("dalvaNix.dll") && File.Exists("dalvaNixHelper.dll"))
						{
							found = true;
							break;
						}
					}
					if(!found) // Check registry
					{
						try
						{
							// A missing key or value throws, is swallowed, and leaves found false.
							RegistryKey regarena = Registry.LocalMachine.OpenSubKey("Software\\ArenaWars");
							Directory.SetCurrentDirectory((string)regarena.GetValue("Install_Dir"));
							regarena.Close();
							found = File.Exists("ArenaWars.exe") && File.Exists("dalvaNix.dll") && File.Exists("dalvaNixHelper.dll");
						}
						catch
						{}
					}
					if(!found)
					{
						MessageBox.Show("dalvaNix dlls not found, unable to start ArenaWars.\nMake sure ArenaWars is installed correctly and started from the correct directory.", "Error - Unable to continue");
						return;
					}
				}
				ProcessStartInfo info = new ProcessStartInfo("ArenaWars.exe");
				

				if (args != null && args.Length > 0 && args[0].Length > 0)
				{
					// Quoting keeps a path with spaces as one argument.
					info.Arguments = "Editor \"" + args[0] + "\"";
				}
				else
				{
					info.Arguments = "Editor";
				}

				Process.Start(info);
			}
			catch
			{
				MessageBox.Show("Failed to start ArenaWars, make sure ArenaWars.exe is in the same directory as this program!");
			}
		}
	}
}
