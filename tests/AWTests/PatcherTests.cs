// The patcher's update job against the stand-in patch server on 127.0.0.1, reached through the
// setting in App.config; patch files go through the stand-in libmafupdate.so.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using AWPatcher;
using Xunit;

public class PatcherTests
{
	const string UpToDate = "You are already up to date. No patch available! Start Arena Wars now?";
	const string AllApplied = "All Patches were successfully applied! Start now Arena Wars?";

	[Fact]
	public void RefusesToStartInGameFolder()
	{
		Harness.LayOutGame();
		// No server runs, yet the box holds the refusal rather than a connection error.
		Harness.RunPatcher(Harness.Game);

		Assert.StartsWith("This program must not be started from the same directory where ArenaWars.exe is.", Harness.Box);
	}

	[Fact]
	public void UpToDateAndYesStartsGame()
	{
		Harness.LayOutGame();
		// The server's latest copy is the game folder itself, so both hashes match and the patcher
		// finds nothing to do.
		Process server = Harness.StartServer(Harness.Game);
		Process patcher = Harness.Start(Harness.InstallPatcher(), "", Harness.Patches, Harness.Registry);
		try
		{
			Assert.True(Harness.WindowShows("Finished"));
			// Return accepts the box's question, and the game then logs the game folder with no
			// arguments.
			Harness.XDo("Finished", "windowfocus --sync key Return");

			Assert.Equal(new[] { "[" + Harness.Game + "]" }, Harness.GameLog(1));
			Assert.True(patcher.WaitForExit(30000));
		}
		finally
		{
			server.Kill();
			if (!patcher.HasExited)
				patcher.Kill();
		}
	}

	[Fact]
	public void AWUpdateIsWrittenIntoGameFolderThenUpToDate()
	{
		Harness.LayOutGame();
		string update = Harness.Zip("110.26.AWUpdate", "Game/UnitParams.data", "units 2", "Readme.txt", "readme 2");
		// The server's copy holds the same units 2 that the archive writes, and ArenaWars.exe is
		// unchanged, so after the update the hashed files and the version match, as the second run
		// confirms.
		Process server = Harness.StartServer(Harness.LatestGame("Game/UnitParams.data", "units 2"), update);
		try
		{
			Harness.RunPatcher(Harness.Patches);
			Assert.Equal(AllApplied, Harness.Box);
			Assert.Equal("units 2", File.ReadAllText(Path.Combine(Harness.Game, "Game/UnitParams.data")));
			// Readme.txt is not a hashed file, so this shows that every entry of the archive is
			// written.
			Assert.Equal("readme 2", File.ReadAllText(Path.Combine(Harness.Game, "Readme.txt")));

			Harness.RunPatcher(Harness.Patches);
			Assert.Equal(UpToDate, Harness.Box);
		}
		finally
		{
			server.Kill();
		}
	}

	[Fact]
	public void WithoutServerSaysSoAndRetrySucceeds()
	{
		Harness.LayOutGame();
		AWPatcherForm form = Harness.RunPatcher(Harness.Patches);

		Assert.Equal(Harness.Game, Harness.Control<TextBox>(form, "gameDirTextBox").Text);
		Assert.StartsWith("Error while Auto-Patching: Could not connect to Server: 127.0.0.1:6113", Harness.Box);
		Assert.True(Harness.Control<Button>(form, "tryPatchingAgainButton").Enabled);

		Process server = Harness.StartServer(Harness.Game);
		try
		{
			// The box is cleared so that WaitForBox waits for the retry's box instead of returning
			// at once on the old error.
			Harness.SetStatic("showErrorBox", "");
			Harness.Call(form, "tryPatchingAgainButton_Click", EventArgs.Empty);
			Harness.WaitForBox();
			Assert.Equal(UpToDate, Harness.Box);
		}
		finally
		{
			server.Kill();
		}
	}

	[Fact]
	public void ServerClosingBeforeTheWholeAnswerSaysSo()
	{
		Harness.LayOutGame();
		// a server that sends another version, then announces a 1000 byte answer and closes after 2
		TcpListener listener = new TcpListener(IPAddress.Loopback, 6113);
		listener.Start();
		new Thread(() =>
		{
			using (Socket client = listener.AcceptSocket())
			{
				// Byte 24 is the one-byte length prefix, then 24 bytes of hash and version; major
				// and minor read as 0, unlike the game's 110.25, so the patcher sends
				// CLIENTVERSION.
				byte[] version = new byte[25];
				version[0] = 24;
				client.Send(version);
				client.Receive(new byte[64]);
				// 255 says an Int32 length follows, 232 + 3 × 256 = 1000, and only two body bytes
				// come after it.
				client.Send(new byte[] { 255, 232, 3, 0, 0, 0, 1 });
				// Ending the send side lets the patcher reach the end of the stream early; the
				// next Receive keeps the socket open until the patcher closes it.
				client.Shutdown(SocketShutdown.Send);
				client.Receive(new byte[64]);
			}
		}) { IsBackground = true }.Start();
		try
		{
			Assert.True(Harness.Shows(Harness.Start(Harness.InstallPatcher(), "", Harness.Patches, Harness.Registry), "Error"));
		}
		finally
		{
			// Stopping the listener frees port 6113 for later tests that start the server.
			listener.Stop();
		}
	}

	[Fact]
	public void StartButtonStartsGameAndLinksGoToUrlOpener()
	{
		Harness.LayOutGame();
		string path = Environment.GetEnvironmentVariable("PATH");
		string urls = Path.Combine(Harness.Bin, "xdg-open.log");
		File.Delete(urls);
		// PATH is set on this process because the form runs in it; the game folder comes first so
		// that its game is the one started.
		Environment.SetEnvironmentVariable("PATH", Harness.Game + ":" + Harness.Bin + ":" + path);
		try
		{
			AWPatcherForm form = Harness.RunPatcher(Harness.Patches);
			Harness.Call(form, "awLinkLabel_LinkClicked", null);
			Harness.Call(form, "mafLinkLabel_LinkClicked", null);
			Harness.Call(form, "mafPictureBox_Click", EventArgs.Empty);
			Harness.Call(form, "startButton_Click", EventArgs.Empty);

			Assert.Equal(new[] { "[" + Harness.Game + "]" }, Harness.GameLog(1));
			string[] opened = Harness.WaitForLines(urls, 3);
			// The lines are sorted because their order is not fixed; two of the three handlers
			// lead to the same address.
			Array.Sort(opened);
			Assert.Equal(new[] { "http://www.game-info.example", "http://www.patch-vendor.example", "http://www.patch-vendor.example" }, opened);
		}
		finally
		{
			// PATH is shared by the whole test process, so it is restored for the tests that
			// follow.
			Environment.SetEnvironmentVariable("PATH", path);
		}
	}
}
