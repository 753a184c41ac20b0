// Stand-in for the game's executable ArenaWars.exe, a host program that is not part of this
// project and is not rebuilt. It appends one line to ArenaWars.log beside itself: its working
// folder, then each argument, each in brackets. Its file version (see ArenaWars.csproj) is what
// the patcher reads as the game's version.

using System;
using System.IO;
using System.Reflection;

namespace ArenaWarsStandIn
{
	public class ArenaWars
	{
		static void Main(string[] args)
		{
			string line = "[" + Directory.GetCurrentDirectory() + "]";

			foreach ( string arg in args )
			{
				line = line + " [" + arg + "]";
			}

			string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			File.AppendAllText(Path.Combine(folder, "ArenaWars.log"), line + "\n");
		}
	}
}
