/*
 * Static helpers for backslash-separated paths, file-name and extension splitting, padding,
 * truncating and word-wrapping strings, throw-on-failure checks of e-mail and name input,
 * byte-size and hex formatting, and a substring similarity score. Path methods build on each
 * other: ExtractFilename ends in CutExtension, and SplitDirectories calls CutOneFolderOff, which
 * is GetDirectory, until it returns an empty string. Every method is static and reads no shared
 * state, so calls need no order.
 */
#region Using Directives

using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

#endregion

namespace DalvaNix.Util
{
	/// <summary>
	/// Helper functions for string and path handling.
	/// </summary>
	public class StringHelper
	{
		#region Properties

		/// <summary>
		/// Builds a prefix like "[05:09] " from the current minute and second, each padded to two
		/// digits; the hour is left out.
		/// </summary>
		public static string MinuteSecondTimeBlock
		{
			get
			{
				// Minute and second come from one read of the clock.
				DateTime now = DateTime.Now;
				return "[" + now.Minute.ToString("00") + ":" + now.Second.ToString("00") + "] ";
			}
		}

		#endregion

		#region Public Methods

		public static bool BeginsWith(string s1, string s2)
		{
			// Compares only the first s2.Length characters and ignores case, so ("Abcd", "ab") is
			// true; if s1 is shorter than s2 the shorter substring compares unequal and the result
			// is false.
			return (String.Compare(s1, 0, s2, 0, s2.Length, true) == 0);
		}

		/// <summary>
		/// Extracts the filename from s.
		/// </summary>
		/// <param name="pathFile">The full name.</param>
		/// <param name="cutExtension">true is the "extension" shall be cutted off. Any . and characters after that are treated as extension.</param>
		public static string ExtractFilename(string pathFile, bool cutExtension)
		{
			if ( pathFile == null )
			{
				return "";
			}

			// Only backslashes separate folders here, so a path with forward slashes comes back
			// whole.
			string[] toks = pathFile.Split(new char[] { '\\' });

			if ( toks.Length == 0 )
			{
				if ( cutExtension )
				{
					return CutExtension(pathFile);
				}
				else
				{
					return pathFile;
				}
			}

			if ( cutExtension )
			{
				// Only the last dot counts, so "C:\dir\file.tar.gz" gives "file.tar".
				return CutExtension(toks[toks.Length-1]);
			}
			else
			{
				return toks[toks.Length-1];
			}
		}

		public static string GetDirectory(string pathFile)
		{
			// For "a\b\c.txt" this yields "a\b"; a path without a backslash, or with one only at
			// index 0, gives an empty string.
			int pos = pathFile.LastIndexOf("\\");

			if ( pos >= 0 && pos < pathFile.Length )
			{
				return pathFile.Substring(0, pos);
			}

			return "";
		}

		public static string CutOneFolderOff(string path)
		{
			return GetDirectory(path);
		}

		public static string CutFirstFolderOff(string pathFile)
		{
			int pos = pathFile.IndexOf("\\");

			if ( pos >= 0 && pos < pathFile.Length )
			{
				// For "a\b\c" this returns "b\c"; without a backslash the input comes back
				// unchanged, just as in RemoveFirstDirectory.
				return pathFile.Substring(pos+1, pathFile.Length-(pos+1));
			}

			return pathFile;
		}

		public static string[] SplitDirectories(string path)
		{
			ArrayList al = new ArrayList();
			al.Add(path);

			// For "a\b\c" the result is { "a\b\c", "a\b", "a" }, longest first; the loop stops
			// once GetDirectory returns an empty string, which is not added.
			do
			{
				path = CutOneFolderOff(path);

				if ( path.Length > 0 )
				{
					al.Add(path);
				}
			}
			while ( path.Length > 0 );

			return (string[])al.ToArray(typeof(string));
		}

		public static string RemoveFirstDirectory(string path)
		{
			int pos = path.IndexOf("\\");

			if ( pos >= 0 && pos < path.Length )
			{
				return path.Substring(pos+1);
			}
			else
			{
				return path;
			}
		}

		public static string TryToUseRelativePath(string fullPath)
		{
			if ( fullPath.StartsWith(Application.StartupPath + "\\") )
			{
				// With a startup path of "C:\App", "C:\App\data\x.txt" becomes "data\x.txt"; the
				// match is case-sensitive, so other casings stay absolute.
				return fullPath.Remove(0, Application.StartupPath.Length+1);
			}
			else
			{
				return fullPath;
			}
		}

		public static bool IsDirectSubFolder(string subFolder, string mainFolder)
		{
			if ( subFolder.StartsWith(mainFolder + "\\") )
			{
				if ( subFolder.Length < mainFolder.Length+1 )
				{
					return false;
				}

				// The rest after "mainFolder\" must hold no further backslash, so "C:\a\b" is a
				// direct child of "C:\a" but "C:\a\b\c" is not.
				string sub = subFolder.Remove(0, mainFolder.Length+1);

				for ( int i = 0 ; i < sub.Length ; i++ )
				{
					if ( sub[i] == '\\' )
					{
						return false;
					}
				}

				return true;
			}

			return false;
		}

		public static string CutExtension(string file)
		{
			if ( file == null )
			{
				return "";
			}

			int pos = file.LastIndexOf('.');

			// pos > 0 keeps names that only start with a dot, such as ".config", unchanged;
			// "a.b.c" becomes "a.b".
			if ( pos > 0 )
			{
				return file.Remove(pos, file.Length-pos);
			}

			return file;
		}

		public static string GetExtension(string file)
		{
			if ( file == null )
			{
				return "";
			}

			int pos = file.LastIndexOf('.');

			// "x.txt" gives "txt" and "name." gives an empty string, but input with no dot or only
			// a leading dot is returned whole rather than as an empty string.
			if ( pos > 0 && pos < file.Length )
			{
				return file.Remove(0, pos+1);
			}

			return file;
		}

		public static string WriteIntoSpaceString(string msg, int spaces)
		{
			// Right-pads to a fixed width, so ("ab", 5) gives "ab" plus three spaces; input
			// already at or over the width comes back as is.
			if ( msg.Length >= spaces )
			{
				return msg;
			}

			char[] chars = new char[spaces];
			int i;

			for ( i = 0 ; i < msg.Length ; i++ )
			{
				chars[i] = msg[i];
			}

			for ( i = msg.Length ; i < spaces ; i++ )
			{
				chars[i] = ' ';
			}

			return new string(chars);
		}

		// Are both strings subsets of each other, meaning are they very similar?
		// The bigger, the more similar.
		public static long GetSimilarityValue(string a, string b, bool ignoreCase)
		{
			// ignoreCase only affects this equality test; the run comparison below always uses
			// case-sensitive char equality.
			if ( string.Compare(a, b, ignoreCase) == 0 )
			{
				return long.MaxValue;
			}

			int i=0, j, k, curLen;
			int ind2;
			long total=0;

			for ( i = 0 ; i < a.Length ; i++ )
			{
				for ( j = 0 ; j < b.Length ; j++ )
				{
					// Each run is compared from a[i] and b[j].
					ind2 = i;
					k=j;

					for ( curLen = 0 ; ind2 < a.Length && k < b.Length && a[ind2] == b[k] ; ind2++, k++ )
					{
						// A run of n matching characters adds 1 + 4 + ... + n squared, so long
						// shared runs dominate. For "abc" and "abd", the run from (0,0) adds 1 + 4
						// and the run from (1,1) adds 1, giving 6.
						curLen++;
						total += curLen*curLen;
					}
				}
			}

			return total;
		}

		public static string EncodeSqlString(string msg)
		{
			// Doubles each single quote, so "O'Neil" becomes "O''Neil".
			msg = msg.Replace("'", "''");
			return msg;
		}

		public static string EncodeWithMinusEvery4Chars(string msg)
		{
			string encoded = "";

			for ( int i = 0 ; i < msg.Length ; i++ )
			{
				// A dash goes before every fourth character after the first, so "ABCDEFGHI"
				// becomes "ABCD-EFGH-I".
				if ( i%4 == 0 && i > 0 )
				{
					encoded = encoded+'-';
				}

				encoded = encoded+msg[i];
			}

			return encoded;
		}

		/// <summary>
		/// Throws errors if no valid email.
		/// </summary>
		public static void CheckIfEmailIsValid(string email)
		{
			if ( email == null || email.Length == 0 )
			{
				throw new NullReferenceException("No email specified");
			}

			// Needs exactly one "@" that is neither first nor last.
			if ( email.IndexOf("@") <= 0 || email.LastIndexOf("@") >= email.Length-1 || email.IndexOf("@") != email.LastIndexOf("@") )
			{
				throw new ArgumentException("Email @ operator not found or invalid position");
			}

			// Some "." must follow the "@", so "a.b@c" fails here although it has a dot.
			if ( email.LastIndexOf(".") < email.IndexOf("@") )
			{
				throw new ArgumentException("Email . operator not at valid position");
			}

			string[] tokens = email.Split(new char[] { '@' });
			string afterAt = tokens[1];

			tokens = afterAt.Split(new char[] { '.' } );

			if ( tokens.Length < 2 || tokens[0].Length == 0 || tokens[tokens.Length-1].Length == 0 )
			{
				throw new ArgumentException("Email's domain is not valid");
			}
		}


		/// <summary>
		/// Forbidden is: \w\t
		/// Throws an error if such a char is contained.
		/// </summary>
		public static void CheckIfNameContainsForbiddenChars(string name)
		{
			if ( name == null || name.Length == 0 )
			{
				throw new NullReferenceException("No name specified");
			}

			for ( int i = 0 ; i < name.Length ; i++ )
			{
				// Rejects space, tab, newline and every other code below 0x21; null or empty input
				// throws before the loop.
				if ( name[i] < 0x21 ) // forbidden chars
				{
					throw new InvalidCastException("Invalid letter found, '" + name[i] + "' is not supported, please do not use space (' '), anything else is allowed!");
				}
			}
		}

		public static void CheckIfMessageContainsForbiddenChars(string name)
		{
			// Unlike the name check, empty input passes and null is not tested, so it fails on
			// Length.
			if ( name.Length == 0 )
			{
				return;
			}

			for ( int i = 0 ; i < name.Length ; i++ )
			{
				// Space is allowed here; only control codes below 0x20, such as tab or newline,
				// are rejected.
				if ( name[i] < 0x20 ) // forbidden chars
				{
					throw new InvalidCastException("Invalid letter found, '" + name[i] + "' is not supported, please do not use anthing below space (' ').");
				}
			}
		}

		/// <summary>
		/// Removes any \w\t from string.
		/// </summary>
		public static void RemoveAnyForbiddenCharsInName(ref string name)
		{
			if ( name == null || name.Length == 0 )
			{
				return;
			}

			string nameNew = "";

			for ( int i = 0 ; i < name.Length ; i++ )
			{
				// Keeps only characters from 0x21 up, so " a b\t" becomes "ab"; the result
				// replaces the caller's variable through ref.
				if ( name[i] >= 0x21 ) // forbidden chars
				{
					nameNew = nameNew+name[i];
				}
			}

			name = nameNew;
		}

		/// <summary>
		/// Cuts the stringLength so it is not more than xx.
		/// </summary>
		public enum CutModes
		{
			/// <summary>
			/// Names the side that gets cut off: Begin keeps the tail, End keeps the head, and
			/// BothEnds keeps the middle, as applied by MaxStringLength.
			/// </summary>
			Begin = 0,
			End,
			BothEnds
		};

		/// <summary>
		/// Checks a string, and if a single word is longer than maxLength, splitts it so no word is longer. " " is used to split.
		/// </summary>
		/// <param name="originalString"></param>
		/// <param name="maxLength"></param>
		public static string CheckStringWordLength(string originalString, int maxLength)
		{
			string[] words = originalString.Split(new char[] { ' ' });
			string newString = "";

			foreach ( string word in words )
			{
				if ( word.Length <= maxLength )
				{
					newString = newString+word+ ' ';
				}
				else
				{
					// Long words are cut into pieces of maxLength plus a shorter remainder, so
					// "abcdefg" with 3 gives "abc def g". maxLength must be positive, or the
					// division throws.
					for ( int i = 0 ; i < word.Length/maxLength ; i++ )
					{
						newString = newString+word.Substring(i*maxLength, maxLength)+' ';
					}

					if ( word.Length%maxLength > 0 )
					{
						newString = newString+word.Substring(word.Length-word.Length%maxLength)+' ';
					}
				}
			}

			// An empty trim array means white space, so this drops the trailing separator; empty
			// words from double spaces still add their spaces.
			return newString.TrimEnd(new char[0]);
		}

		public static string GetMonthName(int month)
		{
			switch ( month )
			{
				case 1:  return "Jan";
				case 2:  return "Feb";
				case 3:  return "Mar";
				case 4:  return "Apr";
				case 5:  return "May";
				case 6:  return "Jun";
				case 7:  return "Jul";
				case 8:  return "Aug";
				case 9:  return "Sep";
				case 10: return "Oct";
				case 11: return "Nov";
				case 12: return "Dec";
			}

			// Any value outside 1 to 12 gives an empty string.
			return "";
		}

		public static string MaxStringLength(string originalString, int maxLength, CutModes cutMode)
		{
			if ( originalString.Length <= maxLength )
			{
				return originalString;
			}
			else if ( cutMode == CutModes.Begin )
			{
				return originalString.Substring(originalString.Length-maxLength, maxLength);
			}
			else if ( cutMode == CutModes.End )
			{
				return originalString.Substring(0, maxLength);
			}
			else
			{
				// For "abcdefgh" and 4, Begin gives "efgh", End "abcd" and BothEnds starts at (8 -
				// 4) / 2 = 2, giving "cdef"; with an odd excess the extra character is dropped
				// from the end.
				return originalString.Substring((originalString.Length-maxLength)/2, maxLength);
			}
		}

		public static string ConvertToHexString(byte[] byteArray)
		{
			if ( byteArray == null )
			{
				return "";
			}

			string newS = "0x";

			for ( int i = 0 ; i < byteArray.Length ; i++ )
			{
				// Each byte becomes two uppercase hex digits after a single "0x", so { 0x0A, 0xFF
				// } gives "0x0AFF" and an empty array gives "0x".
				newS = newS+(byteArray[i]/16).ToString("X")+(byteArray[i]%16).ToString("X");
			}

			return newS;
		}

		public static bool CompareCharCaseInsensitive(char c1, char c2)
		{
			return ( String.Compare(""+c1, ""+c2, true) == 0 );
		}

		public static string ConvertByteArrayToString(byte[] byteArray)
		{
			if ( byteArray == null || byteArray.Length == 0 )
			{
				return "";
			}

			string newS = "";

			for ( int i = 0 ; i < byteArray.Length ; i++ )
			{
				// Each byte becomes the char with the same code from 0 to 255; no encoding is
				// applied, so multi-byte sequences are not combined.
				newS = newS+(char)byteArray[i];
			}

			return newS;
		}

		public static string WriteKbMbGbNumber(long num)
		{
			if ( num < 0 )
			{
				return "-"+WriteKbMbGbNumber(-num);
			}
			else if ( num <= 999 )
			{
				return num+" Bytes";
			}

			// The decimal separator is taken from the current culture's currency format.
			string deci = NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;

			if ( num <= 999*1024 )
			{
				double kb = (double)num/1024;

				// The two fraction digits are truncated, not rounded: 1000 gives 0.9765 KB, shown
				// as "0" + separator + "97 KB", and 1536 gives "1" + separator + "50 KB".
				return (int)kb + deci + (((int)(kb*100))%100).ToString("00") + " KB";
			}
			else if ( num <= 999*1024*1024 )
			{
				double mb = (double)num/(1024*1024);

				return (int)mb + deci + (((int)(mb*100))%100).ToString("00") + " MB";
			}
			else if ( num <= (long)999*1024*1024*1024 )
			{
				double gb = (double)num/(1024*1024*1024);

				return (int)gb + deci + (((int)(gb*100))%100).ToString("00") + " GB";
			}
			else
			{
				double tb = (double)num/((long)1024*1024*1024*1024);

				return (int)tb + deci + (((int)(tb*100))%100).ToString("00") + " TB";
			}
		}

		public static string CreatePasswordString(string originalString)
		{
			string password = "";

			for ( int i = 0 ; i < originalString.Length ; i++ )
			{
				// One asterisk per input character, so "abc" gives "***".
				password = password + "*";
			}

			return password;
		}

		/// <summary>
		/// Gets country string as 3 letters.
		/// </summary>
		/// <returns>DEU for example.</returns>
		public static string GetCountry3LetterName()
		{
			// Returns the culture's three-letter ISO language name, replaced by "USA" only when
			// the culture's English name is "English (United States)", compared ignoring case.
			string threeLetterName = CultureInfo.CurrentCulture.ThreeLetterISOLanguageName;
			string englishName = CultureInfo.CurrentCulture.EnglishName;

			if ( String.Compare(englishName, "English (United States)", true) == 0 )
			{
				threeLetterName = "USA";
			}

			return threeLetterName;
		}

		public static string[] SplitAndTrim(string text, char seperator)
		{
			ArrayList al = new ArrayList();

			string[] all = text.Split(new char[] { seperator });

			foreach ( string single in all )
			{
				// Parts that are empty after trimming are skipped, so "a, ,b ," split on ',' gives
				// { "a", "b" }.
				if ( single.Trim().Length > 0 )
				{
					al.Add(single.Trim());
				}
			}

			return (string[])al.ToArray(typeof(string));
		}

		#endregion

		#region Variables

		/// <summary>
		/// Public and not readonly, so any caller can reassign it; no method in this class reads
		/// it.
		/// </summary>
		public static string LogFilename = "Log.txt";

		#endregion
	}
}
