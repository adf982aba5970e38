/*
 * Runs and supervises a dedicated game server process installed through SteamCMD, and talks to it
 * over RCON. Start checks the install (running Update if the executable is missing), builds the
 * process in SetupProcess, launches it, then SetupRCON connects in the background, marks the
 * server Started and begins a five-second polling loop. Polling sends the player list and game log
 * through ProcessOutput, where the MessageHandler methods turn lines into console entries, chat
 * messages and join or leave events. Stopping goes through StopServer, and the process Exited
 * handler tears down RCON and polling and uses the State left behind to decide whether to start
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using ModuleShared;
using steamcmdplugin;
using RCONPlugin;
using System.Linq;

namespace ARKModule
{
	/// <summary>
	/// State is shared by the start, stop, RCON and exit handlers: Stopped, then Starting, then
	/// Running (process up, RCON not yet), then Started (RCON up), with Stopping or Restarting set
	/// just before an intended exit.
	/// </summary>
	public class ARKApplication : ModuleShared.AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
	{

		private readonly ModuleMain module;

		/// <summary>
		/// Executable path relative to the installed app folder, chosen by OS; the dictionary
		/// indexer throws KeyNotFoundException for an OS with no entry, which would stop both
		/// IsGameServerInstalled and SetupProcess.
		/// </summary>
		private readonly Dictionary<SupportedOS, string> SRCDSAppPath = new Dictionary<SupportedOS, string> {
			{ SupportedOS.Windows, "ShooterGame\\Binaries\\Win64\\ShooterGameServer.exe" },
			{ SupportedOS.Linux, "ShooterGame/Binaries/Linux/ShooterGameServer" }
		};

		/// <summary>
		/// Set in PostInit with the same app id that ModuleMain.PostInit gives steamcmd;
		/// IsGameServerInstalled and SetupProcess read its ID, so PostInit must run before Start.
		/// </summary>
		private Steamcmdhelper.AppInfo currentApp;

		/// <summary>
		/// Reply body that means a command produced no output; Rcon_DataReceived and GetUpdates
		/// compare against it to skip such replies.
		/// </summary>
		private const string NoResponseText = "Server received, But no response!!";
        private SourceRconClient rcon;

		/// <summary>
		/// Created in Start and ended either by SetupRCON (Completed) or by
		/// ApplicationProcess_Exited (Completed or Failed).
		/// </summary>
		private RunningTask CurrentTask;
		private CancellationToken updateCancelToken;
		/// <summary>
		/// Cancelled in ApplicationProcess_Exited to end the StartUpdateInterval polling loop of
		/// the run that just stopped.
		/// </summary>
		private CancellationTokenSource tokenSource;
		/// <summary>
		/// Cancelled on process exit so that a SetupRCON still waiting for the server to answer
		/// gives up.
		/// </summary>
		private CancellationTokenSource startupCancel;

		public ARKApplication(ModuleMain module) : base(null)
		{
			this.module = module;
			this.Users = new List<SimpleUser>();
			// A single RCON client serves the object's whole lifetime; it connects on each start
			// and disconnects on each exit.
			this.rcon = new SourceRconClient(null);
			this.rcon.DataReceived += this.Rcon_DataReceived;
		}

        internal void PostInit()
        {
			module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
			this.currentApp = module.steamcmd.GetAppInfo(376030);
		}

		private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
		{
			// Finished is tested first, so an event with both Finished and Error set leaves the
			// state Stopped.
			if (e.Finished)
			{
				this.State = ApplicationState.Stopped;
			}
			else if (e.Error)
			{
				this.State = ApplicationState.Failed;
			}
		}

		public string ApplicationName
		{
			get
			{
				return "ARK: Survival Evolved";
			}
		}

		public string BaseDirectory
		{
			// Install root shared with steamcmd's WorkingDirectory; the executable sits under it
			// in a subfolder named by the app id.
			get { return this.module.ARKConfig.Server.SteamCMDPath; }
			set { this.module.ARKConfig.Server.SteamCMDPath = value; }
		}

		public void Kill()
		{
			this.Stop();
		}

		[ScheduleableTask("Restart the ARK server")]
		public void Restart()
		{

			// A restart is a stop that leaves the Restarting state, which
			// ApplicationProcess_Exited answers by calling Start.
			this.StopServer(andRestart: true);

			return;
		}
		public string ModuleName
		{
			get
			{
				return "ARKModule";
			}
		}

		public int MaxUsers => this.module.ARKConfig.Server.PlayerLimit;

		public List<SimpleUser> Users { get; set; }

        public event EventHandler<UserEventArgs> UserJoins;

		public event EventHandler<UserEventArgs> UserLeaves;

		public ActionResult Sleep()
		{
			throw new NotSupportedException();
		}

        /// <summary>
        /// Builds the ?-separated key=value tail of the map argument from every section's tagged
        /// values followed by CustomSettings, dropping entries whose value prints blank. For
        /// example, tagged SessionName "My Server", an empty ServerPassword and custom Foo=1 give
        /// "SessionName=My Server?Foo=1".
        /// </summary>
        private string GenerateStartupArguments()
		{
			var arguments = module.ARKConfig.Sections
				.Select(s => s.Value.GetTaggedValues())
				.SelectMany(kvp => kvp)
				.Concat(module.ARKConfig.Server.CustomSettings.Select(kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value)))
				.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString()))
				.Select(kvp => $"{kvp.Key}={kvp.Value}");

            return string.Join("?", arguments);
		}

		[ScheduleableTask("Start the ARK Server")]
		public ActionResult Start()
		{
            // An install is tried only when the executable is missing; any exception from Update
            // marks the app Failed.
            if (!IsGameServerInstalled())
            {
                try
                {
                    Update();    
				}
                catch
                {
					State = ApplicationState.Failed;
					return ActionResult.FailureReason("ARK could not be installed");
				}
            }

			this.State = ApplicationState.Starting;

            // Checked again because Update can return while the executable is still absent.
            if (!IsGameServerInstalled())
            {
				this.State = ApplicationState.Failed;
                this.module.log.Warning(new RawString("ARK:SE is not installed!"));
				return ActionResult.FailureReason("ARK could not be installed");
			}

			// SetupProcess also picks the RCON password, so it must run before SetupRCON connects.
			this.SetupProcess();

            this.CurrentTask = this.module.taskmgr.CreateTask("Starting ARK:SE Server...", "This may take several minutes", false, true, false, null, false);

            this.ApplicationProcess.Start();
			this.State = ApplicationState.Running;

			// Not awaited: RCON setup carries on in the background while Start returns Success.
			this.SetupRCON();

			return ActionResult.Success;
		}

		private async void SetupRCON()
        {
            // RCONConnectDelay is in seconds; the default of 30 waits 30000 ms before the first
            // connection attempt.
            await Task.Delay(module.ARKConfig.Server.RCONConnectDelay * 1000);

            // A stop or crash during the delay changes State, so no connection is attempted.
            if (this.State != ApplicationState.Running)
            {
                this.module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {this.State} state, expected 'Starting')");
                return;
            }

            DateTime startTime = DateTime.UtcNow;
            TimeSpan startupTime = TimeSpan.Zero;

            try
            {
                // Set up rcon for querying that the server is alive
                IPAddress ipToBind = IPAddress.Parse(this.module.ARKConfig.Network.IPBinding).Equals(IPAddress.Any) ? IPAddress.Loopback : IPAddress.Parse(this.module.ARKConfig.Network.IPBinding);

                // Held in a local as well as the field, so this run checks its own token even if a
                // later start replaces startupCancel.
                CancellationTokenSource currentStartupCancel = this.startupCancel = new CancellationTokenSource();

                await this.rcon.Connect(ipToBind, this.module.ARKConfig.Network.RCONPort, this.RandomRCONPassword, currentStartupCancel.Token);
                await Task.Delay(500);

                int connectionChecks = 0;

                // StartupCheck is polled every 5 s up to 1440 times, so the wait is at most 1440 ×
                // 5 s = 7200 s, two hours.
                while (!this.rcon.StartupCheck && connectionChecks < 1440)
                {
                    await Task.Delay(5000);
                    
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        this.module.log.Debug(new RawString("Cancelled RCON setup due to cancellation."));
                        return;
                    }

                    connectionChecks++;
                }
                
				if(connectionChecks >= 1440)
				{
					this.module.log.Warning(new RawString("RCON connection failed, console write unavailable."));
					this.State = ApplicationState.Started;
				}

				startupTime = DateTime.UtcNow.Subtract(startTime);

				// A fresh source for each successful start; ApplicationProcess_Exited cancels and
				// disposes it.
				this.tokenSource = new CancellationTokenSource();
				this.updateCancelToken = this.tokenSource.Token;
				StartUpdateInterval(this.updateCancelToken);

				// Sent with the RCON password, which is also the admin password given on the
				// command line.
				SendCommand($"enablecheats {RandomRCONPassword}");
				this.module.log.Info($"Startup completed in {startupTime}");
                this.module.log.Info(new RawString("RCON connection successful."));
                this.State = ApplicationState.Started;
            }
            catch
            {
                // Any exception lands here, including an IPBinding that IPAddress.Parse rejects or
                // a failed connect; the state moves to Started only if it is still Running, so a
                // stop made meanwhile is kept.
                this.module.log.Warning(new RawString("RCON connection failed, console write unavailable."));
                if(this.State == ApplicationState.Running)
                    this.State = ApplicationState.Started;
            }


            // Reached on every path except the early state check and cancellation, which leave
            // CurrentTask for ApplicationProcess_Exited to end.
            CurrentTask.End(TaskState.Completed);
        }

        private void Rcon_DataReceived(object sender, SourceRconPacket e)
		{
			string output = e.Body.Trim();

			if (output == NoResponseText)
			{
				return;
			}

			// Non-blank replies go through the MessageHandler patterns below.
			if (!string.IsNullOrWhiteSpace(output))
			{
				this.ProcessOutput(output);
			}
		}

        private string GenerateRandomPassword()
		{
            // The Guid "N" format gives 32 hex digits with no dashes, and the first 12 become the
            // password.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }
        /// <summary>
        /// Filled by SetupProcess on each launch and reused by SetupRCON to connect and to enable
        /// cheats.
        /// </summary>
        private string RandomRCONPassword = "";

		public bool IsGameServerInstalled()
		{
			// For example, SteamCMDPath "./arkSE/" on Linux resolves to
			// ./arkSE/376030/ShooterGame/Binaries/Linux/ShooterGameServer.
			return File.Exists(Path.Combine(Path.Combine(this.module.ARKConfig.Server.SteamCMDPath, currentApp.ID.ToString()), this.SRCDSAppPath[this.module.os]));
		}

        private void SetupProcess()
        {
			string executablePath = Path.Combine(this.module.ARKConfig.Server.SteamCMDPath, this.currentApp.ID.ToString(), SRCDSAppPath[this.module.os]);

			var workingDirectory = Path.GetDirectoryName(executablePath);
			var mapToStartup = this.module.ARKConfig.Server.MapName;

			// Ensure the server application exists
			if (!File.Exists(executablePath))
			{
				this.State = ApplicationState.Failed;
				return;
			}

			// A configured ServerAdminPassword is used as is; otherwise a new random password is
			// made for this launch.
			this.RandomRCONPassword = string.IsNullOrWhiteSpace(this.module.ARKConfig.Server.ServerAdminPassword) ? this.GenerateRandomPassword() : this.module.ARKConfig.Server.ServerAdminPassword;

			// The first argument is one quoted string made of the map name, fixed RCON options,
			// the admin password and GenerateStartupArguments, all joined by ?, e.g.
			// "TheIsland?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword=pw?SessionName=...".
			List<string> startupArgumentsList = new List<string>
			{
				$"\"{mapToStartup}?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword={this.RandomRCONPassword}?{this.GenerateStartupArguments()}\""
			};

			startupArgumentsList.Add(module.ARKConfig.Server.EnableBattlEye ? "-UseBattlEye" : "-NoBattlEye");
			
			if (module.ARKConfig.Server.EnableCrossPlay)
				startupArgumentsList.Add("-crossplay");

			if (module.ARKConfig.Server.EpicOnly)
				startupArgumentsList.Add("-epiconly");

			if (module.ARKConfig.Server.EnableVivox)
				startupArgumentsList.Add("-UseVivox");

			startupArgumentsList.Add("-servergamelog");

			if(!string.IsNullOrWhiteSpace(module.ARKConfig.Server.CustomArgs))
				startupArgumentsList.Add(module.ARKConfig.Server.CustomArgs);

			// The flags follow the quoted map string, separated by spaces, and CustomArgs comes
			// last.
			string startupArguments = string.Join(" ", startupArgumentsList);

			// EnableRaisingEvents must be true for Exited to fire; with UseShellExecute false the
			// executable runs directly in its own folder.
			ApplicationProcess = new AMPProcess
			{
				StartInfo = new ProcessStartInfo
				{
					ErrorDialog = false,
					UseShellExecute = false,
					WorkingDirectory = workingDirectory,
					FileName = executablePath,
					Arguments = startupArguments,
				},
				EnableRaisingEvents = true
			};

			// Subscribed once for each created process and removed in the handler, so a restart
			// never leaves two subscriptions.
			ApplicationProcess.Exited += this.ApplicationProcess_Exited;
		}

		private void ApplicationProcess_Exited(object sender, EventArgs e)
		{
			var proc = sender as Process;

			if (proc == null)
			{
				return;
			}

            // RCON and any pending startup wait are shut down first, so nothing keeps talking to
            // the ended process.
            this.rcon?.Disconnect();
            this.startupCancel?.Cancel();

            ApplicationProcess.Exited -= ApplicationProcess_Exited;

			// Both flags are read before State is overwritten with Stopped. Stopping means no
			// restart and Restarting means an expected restart; any other state, such as Started,
			// counts as a crash that logs the exit code, fails the task and also calls Start.
			var processShouldRestart = this.State != ApplicationState.Stopping && this.State != ApplicationState.Restarting;
			var isExpectedToRestart = this.State == ApplicationState.Restarting;


            if (this.tokenSource != null)
            {
				this.tokenSource.Cancel();
				// Yield after Cancel gives the polling loop a chance to see the cancellation
				// before the source is disposed.
				Thread.Yield();
				this.tokenSource.Dispose();
				this.tokenSource = null;
			}

			this.State = ApplicationState.Stopped;

			if (processShouldRestart)
			{
				this.module.log.Warning($"The application stopped unexpectedly. Exit code {proc.ExitCode}");
				CurrentTask?.End(TaskState.Failed);
			}
			else
			{
				CurrentTask?.End(TaskState.Completed);
			}

			// Every user is dropped without UserLeaves events.
			this.Users.Clear();

			if (isExpectedToRestart || processShouldRestart)
			{
				this.Start();
			}
		}

		[ScheduleableTask("Stop the ARK Server")]
		public void Stop()
		{
			this.StopServer();
		}

		public async void StopServer(bool andRestart = false)
		{
            // The graceful path runs only when RCON is up: saveworld, then doexit 500 ms later,
            // after which the process exit reaches ApplicationProcess_Exited with Stopping or
            // Restarting.
            if (State == ApplicationState.Started)
            {
                WriteLine("saveworld");
                await Task.Delay(500);
                WriteLine("doexit");

                this.State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
            }
            else if (this.ApplicationProcess is null || this.ApplicationProcess.HasExited)
            {
                this.State = ApplicationState.Stopped;
            }
			else
			{
				// The process is running but RCON is not ready, e.g. Running; State is set before
				// Kill so that the Exited handler treats the exit as intended.
				this.State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
				ApplicationProcess.Kill();
			}
        }

		[ScheduleableTask("Update the ARK server")]
		public RunningTask Update()
        {
			// An install runs only when nothing is running; Steamcmd_UpdateProgressChange later
			// moves Updating to Stopped or Failed.
			if (this.State == ApplicationState.Stopped || this.State == ApplicationState.Failed)
			{
				this.State = ApplicationState.Updating;
				return this.module.steamcmd.UpdateAndInstallApplication(this.ApplicationName, "");
			}
			else
			{
				// Otherwise the server is stopped and this call runs no update.
				this.Stop();
				return RunningTask.Success;
			}
		}

		#region RCON
		public void WriteLine(string message)
		{
			// Sends the text over RCON and also echoes it into the console with source RCON.
			this.SendCommand(message);

			var entry = new ConsoleEntry
			{
				Contents = message,
				Source = "RCON",
				Type = "RCON",
				Timestamp = DateTime.UtcNow
			};

			AddConsoleEntry(entry);
		}

		[ScheduleableTask("Send RCON input to the ARK server")]
		public void SendConsole(string Input)
		{
			this.WriteLine(Input);
		}

		private void SendCommand(string Data)
        {
			// Fire-and-forget on the thread pool; the returned reply is not awaited here.
			Task.Run(() => rcon.SendMessage(Data));
        }

		public async void StartUpdateInterval(CancellationToken cancellationToken)
        {
			// Each round awaits GetUpdates and then waits 5 s; cancelling during the wait throws
			// TaskCanceledException, which ends the loop.
			while (!cancellationToken.IsCancellationRequested)
            {
				await this.GetUpdates();

				try {
					await Task.Delay(5000, cancellationToken);
				} catch (TaskCanceledException) {
					break;
				}
			}
        }

		private async Task GetUpdates()
        {
			// Does nothing until SetupRCON has reached Started.
			if (State != ApplicationState.Started || rcon == null)
				return;

			// Query and process players
			var playerDataPacket = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommand, "listplayers")).ConfigureAwait(false);

			if (playerDataPacket == null)
				return;

			// The reply is split on \n and trailing \r or spaces are trimmed from each line.
			string[] response = playerDataPacket.Body.Split('\n').Select(n => n.TrimEnd()).ToArray();

			if (response.Length == 0 || response[0] == NoResponseText)
				return;

			// Mark and sweep: every known user gets a REMOVE tag, PlayerEntry clears the tags of
			// users still listed, and anyone still tagged afterwards has left. Tags on existing
			// users must be non-null.
			foreach(var user in Users)
            {
				user.Tags.Add("REMOVE");
            }

			foreach (string playerEntry in response.Select(n => n.TrimEnd()))
			{
				if (playerEntry == "No Players Connected" || string.IsNullOrEmpty(playerEntry))
				{
					continue;
				}

				ProcessOutput(playerEntry);
			}

			// ToList copies the matches so Users is not changed while it is enumerated; each user
			// who left raises UserLeaves.
			foreach(var user in Users.Where(u => u.Tags?.Any() == true).ToList())
			{
				Users.Remove(user);
				this.UserLeaves.InvokeSafe(this, new UserEventArgs(user));
			}

			// Game log lines pass through the same handlers as console output.
			var serverLog = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommand, "GetGameLog"));

			if (serverLog == null)
				return;

			var logLines = serverLog.Body.Split('\n');

			if(logLines.Length != 0 && logLines[0] != NoResponseText)
            {
				foreach(var line in logLines)
                {
					this.ProcessOutput(line.TrimEnd());
				}
            }
		}
		#endregion
		#region Console Matching
		// ARK Specifics
		[MessageHandler(".+?: (.+)", 1000)]
		internal bool FormattedConsoleOutput(Match match)
		{
			// Keeps the text after the first ": " as the console entry, e.g. "Prefix: hello"
			// becomes "hello", while the log receives the whole line.
			var output = match.Groups[1].Value;

			var entry = new ConsoleEntry
			{
				Contents = output,
				Source = "Console",
				Type = "Console",
				Timestamp = DateTime.UtcNow
			};

			AddConsoleEntry(entry);
			module.log.ConsoleOutput(match.Value);
			return true;
		}


		/// <summary>
		/// Catch-all for any non-empty line, which is stored unchanged.
		/// </summary>
		[MessageHandler("^.+$", 10000)]
		internal bool RawConsoleOutput(Match match)
		{
			var entry = new ConsoleEntry
			{
				Contents = match.Value,
				Source = "Console",
				Type = "Console",
				Timestamp = DateTime.UtcNow
			};

			AddConsoleEntry(entry);
			module.log.ConsoleOutput(match.Value);
			return true;
		}

		/// <summary>
		/// Group 1 is the speaker, group 2 is captured but unused and group 3 is the message; for
		/// example, "Log: Name (Char): hi" gives source Name and text hi.
		/// </summary>
		[MessageHandler(@"^.+?: (.+?) \((.+?)\): (.+)$")]
		internal bool ChatMessage(Match match)
		{
			var user = match.Groups[1].Value;
			var message = match.Groups[3].Value;

			var entry = new ConsoleEntry
			{
				Contents = message,
				Source = user,
				Type = "Chat",
				Timestamp = DateTime.UtcNow
			};

			AddConsoleEntry(entry);
			module.log.Chat(user, message);
			return true;
		}


		/// <summary>
		/// Parses listplayers rows such as "3. PlayerOne, 12345" into session "3", name "PlayerOne"
		/// and id "12345". Users are matched by id, so a changed name keeps the earlier entry.
		/// </summary>
		[MessageHandler(@"^(\d+)\. (.+?), (\d+)$")]
		internal bool PlayerEntry(Match match)
		{
			var playerNumber = match.Groups[1].Value;
			var userName = match.Groups[2].Value;
			var playerSteamID = match.Groups[3].Value;
			var existingUser = this.Users.FirstOrDefault(u => u.Id == playerSteamID);

			// A new id joins with empty Tags, which survives the current sweep; a known id only
			// has its REMOVE tag cleared.
			if (existingUser is null)
			{
				var user = new SimpleUser
				{
					JoinTime = DateTime.UtcNow,
					SessionID = playerNumber,
					Id = playerSteamID,
					Name = userName,
					Tags = new List<string>()
				};

				this.Users.Add(user);

				this.UserJoins.InvokeSafe(this, new UserEventArgs(user));
			}
			else
            {
				existingUser.Tags.Clear();
            }

			return true;
		}
		#endregion
	}
}
