using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ModuleShared;
using Xunit;

namespace ARKModule.Tests
{
	// End to end: ModuleMain loaded by the start's own services from a JSON settings file, the stand-in server from the depot.
	public class ModuleTests : IDisposable
	{
		private const int GamePort = 27777;
		/// <summary>
		/// The module's RCON client connects here, and StopWhileRconStartsUpEndsTheStartup watches
		/// the system's TCP table for a connection to this port; fixed ports let only one server
		/// run at a time.
		/// </summary>
		private const int RCONPort = 32331;
		private readonly StringWriter output = new StringWriter();
		private ARKApplication app;
		private WebMethods api;

		public ModuleTests()
		{
			// A new temporary folder per test keeps one test's settings file and installed arkSE
			// folder out of the next test.
			Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
			Environment.SetEnvironmentVariable("ARK_DEPOT", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../depot")));
			Console.SetOut(this.output);
		}

		public void Dispose()
		{
			// Stop only asks the server to stop, so this waits for Stopped before the next test
			// opens the same fixed ports.
			if (this.app != null && this.app.State != ApplicationState.Stopped)
			{
				this.app.Stop();
				WaitFor(() => this.app.State == ApplicationState.Stopped);
			}
		}

		private ARKApplication Load(string server = "")
		{
			// server is spliced into the Server object right after RCONConnectDelay, so it must
			// begin with a comma: ", \"MapName\": \"X\"" yields {"Server": {"RCONConnectDelay": 1,
			// "MapName": "X"}, "Network": {"GamePort": 27777, "RCONPort": 32331}}; the doubled
			// braces are literal braces.
			File.WriteAllText("ARKConfigStore.json", $"{{\"Server\": {{\"RCONConnectDelay\": 1{server}}}, \"Network\": {{\"GamePort\": {GamePort}, \"RCONPort\": {RCONPort}}}}}");
			// Casts to the concrete types because tests call members such as SendConsole,
			// ProcessOutput and KillUserByID directly.
			this.app = (ARKApplication)AMP.Program.Load(out var api);
			this.api = (WebMethods)api;
			return this.app;
		}

		private void Start(string server = "")
		{
			// Loads only when no application exists yet, so a second Start in the same test reuses
			// it and ignores server; Start reports only that the start was accepted, hence the
			// wait for Started.
			Assert.True((this.app ?? this.Load(server)).Start().Status);
			WaitFor(() => this.app.State == ApplicationState.Started);
		}

		private static void WaitFor(Func<bool> condition)
		{
			// SpinUntil returns false after 20 seconds, which fails the test instead of leaving it
			// hanging.
			Assert.True(SpinWait.SpinUntil(condition, 20000));
		}

		private bool Logged(string source, string contents)
		{
			// Copies the entries before searching, since new ones can be added while WaitFor
			// polls.
			return this.app.ConsoleEntries.ToArray().Any(e => e.Source == source && e.Contents == contents);
		}

		private string Output()
		{
			// Locks the synchronized writer that Console.SetOut installs, so a read never overlaps
			// a write from another thread.
			lock (Console.Out)
			{
				return this.output.ToString();
			}
		}

		private static void Player(string line)
		{
			new UdpClient().Send(Encoding.UTF8.GetBytes(line), new IPEndPoint(IPAddress.Loopback, GamePort));
		}

		private void Joined(params string[] names)
		{
			// Compares names in order, so Joined("Bob", "Ann") needs Bob listed first, and
			// Joined() waits until nobody is listed.
			WaitFor(() => this.app.Users.ToArray().Select(u => u.Name).SequenceEqual(names));
		}

		[Fact]
		public void UpdateInstallsFromTheDepotWhenStoppedAndStopsARunningServer()
		{
			// The checks below run with no wait, so while the server is stopped Update finishes
			// the install before it returns.
			this.Load().Update();

			Assert.True(File.Exists("arkSE/376030/ShooterGame/Binaries/Linux/ShooterGameServer"));
			Assert.True(this.Logged("SteamCMD", "Success! App '376030' fully installed."));
			Assert.Equal(ApplicationState.Stopped, this.app.State);

			this.Start();
			// A running server is stopped by Update; the wait also needs the process itself to
			// have exited.
			this.app.Update();
			WaitFor(() => this.app.State == ApplicationState.Stopped && this.app.ApplicationProcess.HasExited);
		}

		[Fact]
		public void StartBuildsTheCommandLineFromTheSettingsAndReachesStarted()
		{
			// Each setting should show in the command line checked below: EnableBattlEye false
			// gives -NoBattlEye, EnableCrossPlay gives -crossplay, EpicOnly gives -epiconly,
			// CustomArgs comes last, and CustomSettings adds a final ?AllowFlyerCarryPvE=True
			// option inside the quoted map string.
			this.Start(", \"MapName\": \"ScorchedEarth_P\", \"ServerAdminPassword\": \"secret\", \"EnableBattlEye\": false, \"EnableCrossPlay\": true, \"EpicOnly\": true, \"CustomArgs\": \"-NoTransferFromFiltering\", \"CustomSettings\": {\"AllowFlyerCarryPvE\": \"True\"}");

			var arguments = this.app.ApplicationProcess.StartInfo.Arguments;
			// MaxPlayers=10 and RCONServerGameLogBuffer=600 are not in the settings file, so they
			// come from the module's defaults.
			Assert.StartsWith("\"ScorchedEarth_P?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword=secret?MaxPlayers=10?", arguments);
			Assert.Contains("?serverPVE=False?", arguments);
			Assert.Contains("?Port=27777?QueryPort=27015?RCONPort=32331?MultiHome=0.0.0.0?", arguments);
			Assert.EndsWith("?AllowFlyerCarryPvE=True\" -NoBattlEye -crossplay -epiconly -UseVivox -servergamelog -NoTransferFromFiltering", arguments);
		}

		[Fact]
		public void StartFailsWhereTheDepotLacksTheApp()
		{
			Environment.SetEnvironmentVariable("ARK_DEPOT", Directory.CreateTempSubdirectory().FullName);

			var result = this.Load().Start();

			Assert.False(result.Status);
			Assert.Equal("ARK could not be installed", result.Reason);
			Assert.Equal(ApplicationState.Failed, this.app.State);
		}

		[Fact]
		public void ConsoleCommandsReachTheServerAndItsAnswersComeBack()
		{
			this.Start();

			this.app.SendConsole("broadcast hello");
			WaitFor(() => this.Logged("RCON", "broadcast hello"));
			this.app.SendConsole("listplayers");

			WaitFor(() => this.Logged("Console", "No Players Connected"));
			Assert.True(this.Logged("RCON", "listplayers"));
			Assert.DoesNotContain(this.app.ConsoleEntries.ToArray(), e => e.Contents.Contains("no response"));
		}

		[Fact]
		public void PlayersWhoJoinAndLeaveAreTracked()
		{
			this.Start();
			SimpleUser joined = null, left = null;
			// Handlers are attached after Start, so only events raised from here on are seen.
			this.app.UserJoins += (s, e) => joined = e.User;
			this.app.UserLeaves += (s, e) => left = e.User;

			Player("join 765 Bob");
			this.Joined("Bob");
			WaitFor(() => joined?.Id == "765");

			Player("leave 765");
			this.Joined();
			WaitFor(() => left?.Id == "765");
		}

		[Fact]
		public void ChatFromTheGameLogBecomesAChatEntry()
		{
			this.Start();

			Player("join 765 Bob");
			Player("chat 765 hello there");

			WaitFor(() => this.app.ConsoleEntries.ToArray().Any(e => e.Type == "Chat" && e.Source == "Bob" && e.Contents == "hello there"));
			Assert.Contains("[Chat] Bob: hello there", this.Output());
		}

		[Fact]
		public void PlayerActionsSendTheirCommandsForKnownPlayersOnly()
		{
			this.Start();
			Player("join 765 Bob");
			Player("join 766 Ann");
			this.Joined("Bob", "Ann");

			this.api.KillUserByID("765");
			this.api.ClearUserInventoryByID("766");
			WaitFor(() => this.Logged("Console", "Bob was killed by an admin") && this.Logged("Console", "Ann's inventory was cleared"));
			Assert.True(this.Logged("RCON", "killplayer 765") && this.Logged("RCON", "clearplayerinventory 1 true true true"));

			// 999 belongs to no listed player, so no banplayer command is sent; this is checked at
			// once, with no wait.
			this.api.BanUserByID("999");
			Assert.False(this.Logged("RCON", "banplayer 999"));

			this.api.KickUserByID("765");
			this.Joined("Ann");
			this.api.BanUserByID("766");
			this.Joined();
			Assert.True(this.Logged("RCON", "kickplayer 765") && this.Logged("RCON", "banplayer 766"));
		}

		[Fact]
		public void StopAndKillSaveAndExitTheServer()
		{
			this.Start();
			Player("join 765 Bob");
			this.Joined("Bob");

			this.app.Stop();
			WaitFor(() => this.app.State == ApplicationState.Stopped && this.app.ApplicationProcess.HasExited);
			Assert.Empty(this.app.Users);
			// Takes every RCON-sourced entry of the whole test, so Stop must send exactly
			// saveworld and then doexit, with nothing else logged as RCON.
			var sent = this.app.ConsoleEntries.Where(e => e.Source == "RCON").Select(e => e.Contents);
			Assert.Equal(new[] { "saveworld", "doexit" }, sent);
			// A second Stop and a Restart on a stopped application both leave it Stopped.
			this.app.Stop();
			this.app.Restart();
			Assert.Equal(ApplicationState.Stopped, this.app.State);

			// Start reuses the loaded application, so the same module runs again after a stop.
			this.Start();
			this.app.Kill();
			WaitFor(() => this.app.State == ApplicationState.Stopped && this.app.ApplicationProcess.HasExited);
		}

		[Fact]
		public void StopWhileRconStartsUpEndsTheStartup()
		{
			Assert.True(this.Load().Start().Status);
			// The system's active TCP table shows when the module's RCON client has connected, and
			// the short sleep puts Stop in the middle of the RCON setup rather than before it.
			WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.RemoteEndPoint.Port == RCONPort && c.State == TcpState.Established));
			Thread.Sleep(200);

			this.app.Stop();

			WaitFor(() => this.Output().Contains("[Debug] Cancelled RCON setup due to cancellation."));
			Assert.Equal(ApplicationState.Stopped, this.app.State);
		}

		[Fact]
		public void RestartStartsANewServerProcess()
		{
			this.Start();
			var first = this.app.ApplicationProcess;

			this.app.Restart();

			WaitFor(() => this.app.ApplicationProcess != first && this.app.State == ApplicationState.Started);
			Assert.True(first.HasExited);
		}

		[Fact]
		public void AServerThatDiesIsStartedAgain()
		{
			this.Start();
			var first = this.app.ApplicationProcess;

			// The process is killed outside the module, which must warn and then start a new
			// server process.
			first.Kill();

			WaitFor(() => this.app.ApplicationProcess != first && this.app.State == ApplicationState.Started);
			Assert.Contains("[Warning] The application stopped unexpectedly. Exit code", this.Output());
		}

		[Fact]
		public void SleepIsNotSupported()
		{
			// Throws on a module that was only loaded and never started.
			Assert.Throws<NotSupportedException>(() => this.Load().Sleep());
		}

		[Fact]
		public void ConsoleLinesReachTheirOwnHandlers()
		{
			// Feeds four lines with no server running: a chat line, a listplayers line, a
			// timestamped game log line and a plain line; the trailing newline adds nothing.
			this.Load().ProcessOutput("2026.12.11_10.00.00: Bob (Bob): hi\n0. Ann, 766\n2026.12.11_10.00.01: World Saved\nplain line\n");

			Assert.True(this.Logged("Bob", "hi") && this.Logged("Console", "World Saved") && this.Logged("Console", "plain line"));
			// The listplayers line "0. Ann, 766" becomes a user named Ann with ID 766 and adds no
			// console entry, which is why only three entries are counted.
			Assert.Equal("766", this.app.Users.Single(u => u.Name == "Ann").Id);
			Assert.Equal(3, this.app.ConsoleEntries.Count);
		}
	}
}
