#region Using Directives

using System;
using System.IO;

#endregion

namespace DalvaNix.Util
{
	/// <summary>
	/// Helper functions for reading and writing streams.
	/// </summary>
	public class StreamHelper
	{
		#region Public Methods

		/// <summary>
		/// Numbers below 255 take one byte; any other number is written as the byte 255 and an Int32.
		/// </summary>
		public static void WriteNumberMostlySmallerThan255(BinaryWriter writer, int number)
		{
			if ( number < 255 )
			{
				writer.Write((byte)number);
			}
			else
			{
				writer.Write((byte)255);
				writer.Write(number);
			}
		}

		public static int ReadNumberMostlySmallerThan255(BinaryReader reader)
		{
			byte number = reader.ReadByte();

			if ( number < 255 )
			{
				return number;
			}

			return reader.ReadInt32();
		}

		/// <summary>
		/// Number of bytes WriteNumberMostlySmallerThan255 writes for number.
		/// </summary>
		public static int GetLengthNumberMostlySmallerThan255(int number)
		{
			if ( number < 255 )
			{
				return 1;
			}

			return 5;
		}

		#endregion
	}
}
