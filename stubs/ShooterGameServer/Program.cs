// Stand-in for ARK: Survival Evolved's dedicated server (ShooterGameServer), not the game: it reads the command line
// that the module writes, serves RCON on the loopback address at RCONPort, and takes players on the game Port over UDP,
// one datagram a line: "join SteamID Name", "chat SteamID text", "leave SteamID".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ShooterGameServer
{
	/// <summary>
	/// Answers an authentication request with the type-2 packet alone, whereas the Source RCON
	/// protocol sends an empty type-0 packet ahead of it. It also sends every reply in one packet
	/// whatever its length, where the protocol splits long replies over several packets.
	/// </summary>
	public class Program
	{
		private const string NoResponseText = "Server received, But no response!!";

		private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
		private readonly List<KeyValuePair<string, string>> players = new List<KeyValuePair<string, string>>();
		private readonly List<string> gameLog = new List<string>();

		public static void Main(string[] args)
		{
			new Program().Run(args);
		}

		private void Run(string[] args)
		{
			Console.WriteLine($"ShooterGameServer {string.Join(" ", args)}");
			foreach (var option in args[0].Split('?').Select(o => o.Split('=', 2)).Where(o => o.Length == 2))
			{
				this.settings[option[0]] = option[1];
			}
			var listener = new TcpListener(IPAddress.Loopback, int.Parse(this.settings["RCONPort"]));
			listener.Start();
			Task.Run(this.ReceivePlayers);
			while (true)
			{
				var client = listener.AcceptTcpClient();
				Task.Run(() => this.ServeRcon(client));
			}
		}

		private void ReceivePlayers()
		{
			var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(this.settings["Port"])));
			while (true)
			{
				var sender = new IPEndPoint(IPAddress.Any, 0);
				var words = Encoding.UTF8.GetString(udp.Receive(ref sender)).Trim().Split(' ', 3);
				lock (this)
				{
					var player = this.players.FirstOrDefault(p => p.Key == words[1]);
					if (words[0] == "join")
					{
						this.players.Add(new KeyValuePair<string, string>(words[1], words[2]));
					}
					else if (words[0] == "chat" && player.Key != null)
					{
						this.Log($"{player.Value} ({player.Value}): {words[2]}");
					}
					else if (words[0] == "leave")
					{
						this.players.Remove(player);
					}
				}
			}
		}

		// RCON packets: size, id, type, body, two NULs; type 3 authenticates, 2 runs a command, 0 and 2 answer.
		private void ServeRcon(TcpClient client)
		{
			using var stream = client.GetStream();
			var reader = new BinaryReader(stream);
			var authenticated = false;
			try
			{
				while (true)
				{
					var size = reader.ReadInt32();
					var id = reader.ReadInt32();
					var type = reader.ReadInt32();
					var body = Encoding.UTF8.GetString(reader.ReadBytes(size - 10));
					reader.ReadBytes(2);
					if (type == 3)
					{
						authenticated = body == this.settings["ServerAdminPassword"];
						this.Send(stream, authenticated ? id : -1, 2, "");
					}
					else if (authenticated)
					{
						lock (this)
						{
							this.Send(stream, id, 0, this.Execute(body));
						}
					}
				}
			}
			catch (EndOfStreamException)
			{
			}
		}

		private void Send(Stream stream, int id, int type, string body)
		{
			var bytes = Encoding.UTF8.GetBytes(body);
			var writer = new BinaryWriter(stream);
			writer.Write(bytes.Length + 10);
			writer.Write(id);
			writer.Write(type);
			writer.Write(bytes);
			writer.Write((short)0);
			writer.Flush();
		}

		private string Execute(string command)
		{
			var words = command.Split(' ');
			var argument = words.ElementAtOrDefault(1);
			var player = this.players.FirstOrDefault(p => p.Key == argument);
			switch (words[0].ToLowerInvariant())
			{
				case "listplayers":
					return this.players.Count == 0 ? "No Players Connected" : string.Join("\n", this.players.Select((p, i) => $"{i}. {p.Value}, {p.Key}"));
				case "getgamelog":
					var lines = this.gameLog.Count == 0 ? NoResponseText : string.Join("\n", this.gameLog);
					this.gameLog.Clear();
					return lines;
				case "saveworld":
					return "World Saved";
				case "doexit":
					Task.Delay(200).ContinueWith(t => Environment.Exit(0));
					return "Exiting...";
				case "kickplayer":
				case "banplayer":
					this.players.Remove(player);
					break;
				case "killplayer" when player.Key != null:
					this.Log($"{player.Value} was killed by an admin");
					break;
				case "clearplayerinventory" when int.TryParse(argument, out var number) && number < this.players.Count:
					this.Log($"{this.players[number].Value}'s inventory was cleared");
					break;
			}
			return NoResponseText;
		}

		private void Log(string text)
		{
			this.gameLog.Add($"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {text}");
		}
	}
}
