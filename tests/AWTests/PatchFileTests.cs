// Patch files that are not one .AWUpdate archive: unzipped one by one and applied through the
// stand-in libmafupdate.so, whose format is "MAFUPDATE PATCH 1", then A/M/D entries.
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AWPatcher;
using Xunit;

public class PatchFileTests
{
	const string AllApplied = "All Patches were successfully applied! Start now Arena Wars?";

	// Runs the patcher from Game/Patches against the server with these patches; gives the details text.
	static string Patch(params string[] patches)
	{
		// Only dalvaNix.dll differs in the server's copy, so the two hashes differ and the server
		// answers with these archives; the patcher runs from Game/Patches because it refuses the
		// game folder itself.
		Process server = Harness.StartServer(Harness.LatestGame("dalvaNix.dll", "engine 2"), patches);
		try
		{
			return Harness.Control<TextBox>(Harness.RunPatcher(Harness.Patches), "detailsTextBox").Text;
		}
		finally
		{
			// The server loops on connections forever, so it has to be killed.
			server.Kill();
		}
	}

	[Fact]
	public void PatchesAreAppliedInOrder()
	{
		Harness.LayOutGame();
		File.WriteAllText(Path.Combine(Harness.Game, "Readme.txt"), "readme");
		// The number after each A or M path equals the byte count of the content line that
		// follows: 5 for first, 8 for engine 2, 6 for second.
		string details = Patch(
			Harness.Zip("1-first.zip", "first.patch", "MAFUPDATE PATCH 1\nA Game/New.txt 5\nfirst\nM dalvaNix.dll 8\nengine 2\nD Readme.txt\n"),
			Harness.Zip("2-second.zip", "second.patch", "MAFUPDATE PATCH 1\nM Game/New.txt 6\nsecond\n"));

		Assert.Contains("Starting Update: 1-first", details);
		Assert.Contains("Starting Update: 2-second", details);
		Assert.Equal(2, Regex.Matches(details, "Finished Update!").Count);
		Assert.Equal(AllApplied, Harness.Box);
		// The file holds second, not first, so the second archive ran after the first had added
		// it.
		Assert.Equal("second", File.ReadAllText(Path.Combine(Harness.Game, "Game/New.txt")));
		Assert.Equal("engine 2", File.ReadAllText(Path.Combine(Harness.Game, "dalvaNix.dll")));
		Assert.False(File.Exists(Path.Combine(Harness.Game, "Readme.txt")));
	}

	[Fact]
	public void CorruptPatchIsFatal()
	{
		Harness.LayOutGame();
		string details = Patch(Harness.Zip("corrupt.zip", "corrupt.patch", "not a patch"));

		Assert.Contains("Starting Update: corrupt", details);
		Assert.DoesNotContain("Finished Update!", details);
		// With no Finished Update! line and this question instead of the success text, a corrupt
		// patch fails the whole run.
		Assert.Equal("There were errors during patching! Start Arena Wars anyway?", Harness.Box);
	}

	[Fact]
	public void FailedDeleteOfDataFileIsLetThrough()
	{
		Harness.LayOutGame();
		string details = Patch(Harness.Zip("png.zip", "png.patch", "MAFUPDATE PATCH 1\nD Game/missing.png\n"));

		Assert.Contains("Delete File Patch failed for Game/missing.png", details);
		Assert.Contains("Finished Update!", details);
		// The failed delete is logged in the details, yet the update still finishes and the box
		// reports full success.
		Assert.Equal(AllApplied, Harness.Box);
	}

	[Fact]
	public void NewPatcherInGameFolderRestartsThroughGame()
	{
		Harness.LayOutGame();
		string patcher = Harness.InstallPatcher();
		Process server = Harness.StartServer(Harness.LatestGame("dalvaNix.dll", "engine 2"),
			Harness.Zip("1-patcher.zip", "patcher.patch", "MAFUPDATE PATCH 1\nA AWPatcher.exe 3\nnew\n"),
			Harness.Zip("2-next.zip", "next.patch", "MAFUPDATE PATCH 1\nM dalvaNix.dll 8\nengine 2\n"));
		try
		{
			// The patcher runs as its own process so that it can exit; the first archive adds a
			// 3-byte AWPatcher.exe, and the patcher must then end and start the game once with
			// StartNewAWPatcher.
			Assert.True(Harness.Start(patcher, "", Harness.Patches, Harness.Registry).WaitForExit(60000));
			Assert.Equal(new[] { "[" + Harness.Game + "] [StartNewAWPatcher]" }, Harness.GameLog(1));
		}
		finally
		{
			server.Kill();
		}
	}
}
