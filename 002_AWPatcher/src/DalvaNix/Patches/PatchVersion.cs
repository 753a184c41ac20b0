#region Using Directives

using System;
using System.Diagnostics;

#endregion

namespace DalvaNix.Patches
{
	/// <summary>
	/// Version of the game, the major and minor part of its executable's file version, written like "110.25".
	/// </summary>
	public class PatchVersion
	{
		#region Constructor

		public PatchVersion(int major, int minor)
		{
			this.major = major;
			this.minor = minor;
		}

		#endregion

		#region Public Methods

		public static PatchVersion GetFileVersion(string filename)
		{
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(filename);

			return new PatchVersion(info.FileMajorPart, info.FileMinorPart);
		}

		public override string ToString()
		{
			return major + "." + minor;
		}

		#endregion

		#region Variables

		public int major;
		public int minor;

		#endregion
	}
}
