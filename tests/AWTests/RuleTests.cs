// The rules of the patcher's own classes that the patch protocol rests on.
using System.IO;
using DalvaNix.Patches;
using DalvaNix.Util;
using Xunit;

public class RuleTests
{
	[Theory]
	[InlineData(254, 1)]
	[InlineData(255, 5)]
	public void LengthPrefixTakesOneByteBelow255(int number, int length)
	{
		MemoryStream stream = new MemoryStream();
		StreamHelper.WriteNumberMostlySmallerThan255(new BinaryWriter(stream), number);

		// 254 takes the single byte; 255 is the first number written as the marker 255 plus an
		// Int32, 1 + 4 = 5 bytes.
		Assert.Equal(length, stream.Length);
		Assert.Equal(length, StreamHelper.GetLengthNumberMostlySmallerThan255(number));
		stream.Position = 0;
		Assert.Equal(number, StreamHelper.ReadNumberMostlySmallerThan255(new BinaryReader(stream)));
	}

	[Fact]
	public void FolderEmailAndSplitRules()
	{
		Assert.True(StringHelper.IsDirectSubFolder("C:\\Games\\Maps", "C:\\Games"));
		// A shared name prefix is not enough: GamesOld is not a sub folder of Games.
		Assert.False(StringHelper.IsDirectSubFolder("C:\\GamesOld", "C:\\Games"));
		// This passes when no exception is thrown; the next address, ending in a dot, must throw.
		StringHelper.CheckIfEmailIsValid("player@mail.example.co.uk");
		Assert.Throws<System.ArgumentException>(() => StringHelper.CheckIfEmailIsValid("player@example."));
		// Pieces are trimmed, and empty ones are dropped.
		Assert.Equal(new[] { "a", "b c" }, StringHelper.SplitAndTrim(" a , b c ,  ,", ','));
	}

	[Fact]
	public void HashAndVersionReadBackEqualAndDifferOnceAFileChanges()
	{
		Harness.LayOutGame();
		string[] files = { Path.Combine(Harness.Game, "ArenaWars.exe"), Path.Combine(Harness.Game, "dalvaNix.dll") };
		PatchVersion version = PatchVersion.GetFileVersion(files[0]);
		PatchHashAndVersion written = new PatchHashAndVersion(files, version);
		MemoryStream stream = new MemoryStream();
		written.Write(new BinaryWriter(stream));
		stream.Position = 0;

		Assert.Equal("110.25", version.ToString());
		// The 24 bytes are 16 of hash, then 4 each for major and minor.
		Assert.Equal(24, stream.Length);
		// The class's own operator compares the version and each hash byte, which is why == is
		// asserted here.
		Assert.True(written == new PatchHashAndVersion(new BinaryReader(stream)));
		File.AppendAllText(files[1], "changed");
		// The version is the same object, so only the changed dalvaNix.dll bytes make the two
		// differ.
		Assert.True(written != new PatchHashAndVersion(files, version));
	}
}
