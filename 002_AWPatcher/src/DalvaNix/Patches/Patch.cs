#region Using Directives

using System;
using System.IO;

#endregion

namespace DalvaNix.Patches
{
	/// <summary>
	/// A patch file received from the patch server, from one game version to another.
	/// </summary>
	public class Patch
	{
		#region Constructor

		public Patch(PatchVersion fromVersion, PatchVersion toVersion, string filename, MemoryStream dataStream)
		{
			this.fromVersion = fromVersion;
			this.toVersion = toVersion;
			this.filename = filename;
			this.dataStream = dataStream;
		}

		#endregion

		#region Variables

		public PatchVersion fromVersion;
		public PatchVersion toVersion;
		public string filename;
		public MemoryStream dataStream;

		#endregion
	}
}
