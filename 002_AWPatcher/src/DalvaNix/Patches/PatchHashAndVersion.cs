#region Using Directives

using System;
using System.IO;
using System.Security.Cryptography;

#endregion

namespace DalvaNix.Patches
{
	/// <summary>
	/// MD5 hash over the bytes of the game's files together with the game's version,
	/// 24 bytes on the wire: the hash, then major and minor as Int32.
	/// </summary>
	public class PatchHashAndVersion
	{
		#region Constructors

		/// <summary>
		/// Hashes the files in the given order; a missing file throws.
		/// </summary>
		public PatchHashAndVersion(string[] filenames, PatchVersion version)
		{
			MD5 md5 = MD5.Create();

			foreach ( string filename in filenames )
			{
				byte[] data = File.ReadAllBytes(filename);
				md5.TransformBlock(data, 0, data.Length, data, 0);
			}

			md5.TransformFinalBlock(new byte[0], 0, 0);

			this.hash = md5.Hash;
			this.version = version;
		}

		public PatchHashAndVersion(BinaryReader reader)
		{
			this.hash = reader.ReadBytes(HashLength);
			int major = reader.ReadInt32();
			this.version = new PatchVersion(major, reader.ReadInt32());
		}

		#endregion

		#region Public Methods

		public void Write(BinaryWriter writer)
		{
			writer.Write(hash);
			writer.Write(version.major);
			writer.Write(version.minor);
		}

		public static bool operator ==(PatchHashAndVersion a, PatchHashAndVersion b)
		{
			if ( a.version.major != b.version.major || a.version.minor != b.version.minor || a.hash.Length != b.hash.Length )
			{
				return false;
			}

			for ( int i = 0 ; i < a.hash.Length ; i++ )
			{
				if ( a.hash[i] != b.hash[i] )
				{
					return false;
				}
			}

			return true;
		}

		public static bool operator !=(PatchHashAndVersion a, PatchHashAndVersion b)
		{
			return !(a == b);
		}

		#endregion

		#region Variables

		private const int HashLength = 16;

		private byte[] hash;
		public PatchVersion version;

		#endregion
	}
}
