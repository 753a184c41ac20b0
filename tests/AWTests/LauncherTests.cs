// The editor and replay-manager launchers and the patcher's window, run as built exes under Mono.
using System.IO;
using Xunit;

public class LauncherTests
{
	static readonly string Editor = Path.Combine(Harness.Bin, "AWEditor.exe");
	static readonly string ReplayManager = Path.Combine(Harness.Bin, "AWReplayManager.exe");

	[Fact]
	public void EditorInGameFolderStartsGameWithEditorAndMap()
	{
		Harness.LayOutGame();
		Harness.Run(Editor, "", Harness.Game);
		// A quoted path keeps its space as one argument, and an empty quoted argument adds no map,
		// so the third log line matches the first.
		Harness.Run(Editor, "\"/maps/my map.awmap\"", Harness.Game);
		Harness.Run(Editor, "\"\"", Harness.Game);

		string game = "[" + Harness.Game + "]";
		Assert.Equal(new[] { game + " [Editor]", game + " [Editor] [/maps/my map.awmap]", game + " [Editor]" }, Harness.GameLog(3));
	}

	[Fact]
	public void EditorElsewhereFindsGameThroughRegistry()
	{
		Harness.LayOutGame();
		// Started from Root, the game still logs the game folder as its working folder, which can
		// only come from the Install_Dir value that the Harness constructor writes.
		Harness.Run(Editor, "", Harness.Root);

		Assert.Equal(new[] { "[" + Harness.Game + "] [Editor]" }, Harness.GameLog(1));
	}

	[Fact]
	public void EditorWithoutGameShowsErrorBox()
	{
		Harness.LayOutGame();

		// NoRegistry is an empty registry folder, so no install folder is known; LayOutGame has
		// just removed any earlier log, so its absence shows the game never ran.
		Assert.True(Harness.Shows(Harness.Start(Editor, "", Harness.Root, Harness.NoRegistry), "Error - Unable to continue"));
		Assert.False(File.Exists(Path.Combine(Harness.Game, "ArenaWars.log")));
	}

	[Fact]
	public void ReplayManagerStartsGame()
	{
		Harness.LayOutGame();
		Harness.Run(ReplayManager, "", Harness.Game);

		Assert.Equal(new[] { "[" + Harness.Game + "] [/ReplayManager]" }, Harness.GameLog(1));
	}

	[Fact]
	public void ReplayManagerWithoutGameShowsErrorBox()
	{
		Assert.True(Harness.Shows(Harness.Start(ReplayManager, "", Harness.Root, Harness.Registry), "AWReplayManager - Fatal Error"));
	}

	[Fact]
	public void PatcherWindowOpensAndSaysGameFolderWasNotFound()
	{
		Harness.LayOutGame();

		// Both titles must appear: the main window and a separate Error box.
		Assert.True(Harness.Shows(Harness.Start(Harness.InstallPatcher(), "", Harness.Patches, Harness.NoRegistry), "Arena Wars Patcher", "Error"));
	}
}
