// Helpers for the tests: the stand-in game folder, the built programs run under Mono, the stand-in
// patch server, and the patcher's form run as its Main joins it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AWPatcher;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "awtests-" + Process.GetCurrentProcess().Id);
	public static readonly string Game = Path.Combine(Root, "game");
	public static readonly string Patches = Path.Combine(Game, "Game", "Patches");
	public static readonly string Registry = Path.Combine(Root, "registry");
	public static readonly string NoRegistry = Path.Combine(Root, "no-registry");

	static Harness()
	{
		// the registry value that the game's installer writes
		string key = Path.Combine(Registry, "LocalMachine", "software", "arenawars");
		Directory.CreateDirectory(key);
		Directory.CreateDirectory(NoRegistry);
		File.WriteAllText(Path.Combine(key, "values.xml"),
			"<values><value name=\"Install_Dir\" type=\"string\">" + Game + "</value></values>");
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
	}

	// A fresh stand-in game folder: the placeholders, and the game stand-in under the name that the
	// editor and the patcher start and the bare name that the replay manager starts.
	public static void LayOutGame()
	{
		Directory.SetCurrentDirectory(Root);
		if (Directory.Exists(Game))
			Directory.Delete(Game, true);
		foreach (string file in Directory.GetFiles(Path.Combine(Bin, "game"), "*", SearchOption.AllDirectories))
		{
			string target = Game + file.Substring(Path.Combine(Bin, "game").Length);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		Directory.CreateDirectory(Patches);
		File.Copy(Path.Combine(Bin, "ArenaWars.exe"), Path.Combine(Game, "ArenaWars.exe"));
		File.Copy(Path.Combine(Bin, "ArenaWars.exe"), Path.Combine(Game, "ArenaWars"));
		Process.Start("chmod", "+x " + Path.Combine(Game, "ArenaWars.exe")).WaitForExit();
	}

	// AWPatcher.exe with what it loads in Game/Patches, its setting pointing at this machine.
	public static string InstallPatcher()
	{
		foreach (string file in Directory.GetFiles(Bin))
		{
			string name = Path.GetFileName(file);
			if (name.StartsWith("System.") || name.StartsWith("ICSharpCode") || name == "AWPatcher.exe" || name == "libmafupdate.so")
				File.Copy(file, Path.Combine(Patches, name), true);
		}
		File.Copy(Path.Combine(Bin, "AWTests.dll.config"), Path.Combine(Patches, "AWPatcher.exe.config"), true);
		return Path.Combine(Patches, "AWPatcher.exe");
	}

	public static Process Start(string exe, string arguments, string folder, string registry)
	{
		ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
		info.UseShellExecute = false;
		info.WorkingDirectory = folder;
		info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
		info.EnvironmentVariables["PATH"] = Game + ":" + Environment.GetEnvironmentVariable("PATH");
		return Process.Start(info);
	}

	public static void Run(string exe, string arguments, string folder)
	{
		Assert.True(Start(exe, arguments, folder, Registry).WaitForExit(60000), exe + " did not end");
	}

	// The lines that the game stand-in wrote, once there are count of them.
	public static string[] GameLog(int count)
	{
		return WaitForLines(Path.Combine(Game, "ArenaWars.log"), count);
	}

	public static string[] WaitForLines(string file, int count)
	{
		string[] lines = new string[0];
		for (int i = 0; i < 300 && lines.Length < count; i++)
		{
			Thread.Sleep(100);
			if (File.Exists(file))
				lines = File.ReadAllLines(file);
		}
		return lines;
	}

	// True once the process shows windows with exactly these titles on the X display; it is killed then.
	public static bool Shows(Process process, params string[] titles)
	{
		try
		{
			return titles.All(WindowShows);
		}
		finally
		{
			if (!process.HasExited)
				process.Kill();
		}
	}

	public static bool WindowShows(string title)
	{
		for (int i = 0; i < 60; i++)
		{
			Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"^" + title + "$\"") { UseShellExecute = false, RedirectStandardOutput = true });
			string windows = search.StandardOutput.ReadToEnd();
			search.WaitForExit();
			if (windows.Length > 0)
				return true;
			Thread.Sleep(500);
		}
		return false;
	}

	// Runs an xdotool command on the window with exactly this title, e.g. "key Return".
	public static void XDo(string title, string command)
	{
		Process.Start("xdotool", "search --name \"^" + title + "$\" " + command).WaitForExit();
	}

	// The stand-in patch server, serving the latest game folder and the update files.
	public static Process StartServer(string latest, params string[] updates)
	{
		ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "PatchServer.exe"), latest }.Concat(updates).Select(a => "\"" + a + "\"")));
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		Process server = Process.Start(info);
		Assert.StartsWith("Patch server stand-in listening", server.StandardOutput.ReadLine());
		return server;
	}

	// A copy of the game folder as the server's latest game, with one hashed file changed.
	public static string LatestGame(string changedFile, string content)
	{
		string latest = Path.Combine(Root, "latest");
		if (Directory.Exists(latest))
			Directory.Delete(latest, true);
		Directory.CreateDirectory(Path.Combine(latest, "Game"));
		foreach (string file in new[] { "ArenaWars.exe", "dalvaNix.dll", "dalvaNixHelper.dll", "Game/UnitParams.data" })
			File.Copy(Path.Combine(Game, file), Path.Combine(latest, file));
		File.WriteAllText(Path.Combine(latest, changedFile), content);
		return latest;
	}

	// A zip archive with the entries given as name and content pairs.
	public static string Zip(string name, params string[] entries)
	{
		string path = Path.Combine(Root, name);
		using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
		{
			for (int i = 0; i < entries.Length; i += 2)
			{
				zip.PutNextEntry(new ZipEntry(entries[i]));
				byte[] data = Encoding.UTF8.GetBytes(entries[i + 1]);
				zip.Write(data, 0, data.Length);
			}
		}
		return path;
	}

	// Starts the patcher's form in the folder as Main does (the window's thread is this one) and
	// pumps its messages until AutoPatch has set the box it shows; the form is never painted, so
	// no box is shown.
	public static AWPatcherForm RunPatcher(string folder)
	{
		Directory.SetCurrentDirectory(folder);
		SetStatic("showErrorBox", "");
		SetStatic("errorsHaveOccured", false);
		AWPatcherForm form = new AWPatcherForm();
		IntPtr handle = form.Handle;
		SetStatic("patcherForm", form);
		WaitForBox();
		return form;
	}

	public static void WaitForBox()
	{
		for (int i = 0; i < 600 && Box.Length == 0; i++)
		{
			Application.DoEvents();
			Thread.Sleep(50);
		}
		Thread.Sleep(200);
	}

	public static string Box
	{
		get { return (string)typeof(AWPatcherForm).GetField("showErrorBox", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
	}

	public static void SetStatic(string name, object value)
	{
		typeof(AWPatcherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
	}

	public static T Control<T>(AWPatcherForm form, string name)
	{
		return (T)typeof(AWPatcherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	public static void Call(AWPatcherForm form, string handler, EventArgs e)
	{
		typeof(AWPatcherForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, e });
	}
}
