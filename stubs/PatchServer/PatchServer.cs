// Stand-in for the game's patch server, a server that is not part of this project and is not
// rebuilt. It listens on 127.0.0.1 at the patcher's port and speaks the protocol as the patcher
// (AWPatcherForm.AutoPatch) reads and writes it, through the project's own DalvaNix classes:
// on each connection it sends the hash and version of a "latest game" folder; a client that
// differs sends its CLIENTVERSION message and gets the update files back.
// Usage: mono PatchServer.exe <latest game folder> [update file ...]

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DalvaNix.Patches;
using DalvaNix.Util;

namespace PatchServerStandIn
{
	public class PatchServer
	{
		private const int PatchServerPort = 6113;

		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, PatchServerPort);
			listener.Start();
			Console.WriteLine("Patch server stand-in listening on 127.0.0.1:" + PatchServerPort);

			while ( true )
			{
				Socket client = listener.AcceptSocket();

				try
				{
					Serve(client, args);
				}
				catch ( Exception e )
				{
					Console.WriteLine("Connection ended: " + e.Message);
				}
				finally
				{
					client.Close();
				}
			}
		}

		private static void Serve(Socket client, string[] args)
		{
			string game = args[0];
			PatchHashAndVersion latest = new PatchHashAndVersion(new string[] { Path.Combine(game, "ArenaWars.exe"),
				Path.Combine(game, "dalvaNix.dll"), Path.Combine(game, "dalvaNixHelper.dll"), Path.Combine(game, "Game/UnitParams.data") },
				PatchVersion.GetFileVersion(Path.Combine(game, "ArenaWars.exe")));

			MemoryStream versionMessage = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(versionMessage);
			StreamHelper.WriteNumberMostlySmallerThan255(writer, 24);
			latest.Write(writer);
			client.Send(versionMessage.ToArray());
			Console.WriteLine("Sent latest version " + latest.version);

			// CLIENTVERSION: length, message byte, the client's hash and version
			BinaryReader reader = new BinaryReader(new NetworkStream(client));
			StreamHelper.ReadNumberMostlySmallerThan255(reader);
			reader.ReadByte();
			PatchHashAndVersion clientVersion = new PatchHashAndVersion(reader);

			MemoryStream body = new MemoryStream();
			writer = new BinaryWriter(body);
			writer.Write((byte)0);
			writer.Write((byte)(args.Length-1));

			for ( int i = 1 ; i < args.Length ; i++ )
			{
				byte[] data = File.ReadAllBytes(args[i]);
				writer.Write(Path.GetFileName(args[i]));
				writer.Write(data.Length);
				writer.Write(data);
			}

			MemoryStream answer = new MemoryStream();
			writer = new BinaryWriter(answer);
			StreamHelper.WriteNumberMostlySmallerThan255(writer, (int)body.Length);
			writer.Write(body.ToArray());
			client.Send(answer.ToArray());
			Console.WriteLine("Client has version " + clientVersion.version + ", sent " + (args.Length-1) + " update files");
		}
	}
}
