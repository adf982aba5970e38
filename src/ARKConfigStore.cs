/*
 * Holds the server's settings in three sections, Server, Game and Network, which ModuleMain loads
 * through config.Load and exposes as its only SettingStore. ARKApplication reads them to find the
 * install, build the command line from each section's tagged values, set the process flags, and
 * choose where and when to connect RCON.
 */
using System.Collections.Generic;
using System.Net;
using ModuleShared;

namespace ARKModule
{
	public class ARKConfigStore : SettingStore
	{
		public ServerSettings Server = new ServerSettings();
		public GameSettings Game = new GameSettings();
		public NetworkSettings Network = new NetworkSettings();

		public class ServerSettings : SettingSectionStore
		{
			[WebSetting("Enable Crossplay", "Allow players from different platforms to connect together.")]
			public bool EnableCrossPlay = false;

			[WebSetting("Only allow Epic store players", "Allows connections from users who purchased ARK via the Epic store, and prevents those who purchased on Steam from connecting.")]
			public bool EpicOnly = false;

			[ProvisionSetting("Player Limit", defaultValue: 10)]
			[WebSetting("Player Limit", "The maxmimum number of players that can join the server", false, "MaxPlayers")]
			public int PlayerLimit = 10;

            [WebSetting("Server Password", "A password that users must supply to join the server. Leave blank for none.", false, "ServerPassword")]
			public string ServerPassword = "";

            [WebSetting("Spectator Password", "A password that users must supply to spectate the server. Leave blank for none.", false, "SpectatorPassword")]
			public string SpectatorPassword = "";
			
			[WebSetting("Server Admin Password", "If required - you can specify a custom password to be used for RCON to administer the server", false, "", "RandomPassword")]
			[StoreEncrypted]
			public string ServerAdminPassword = "";

			[WebSetting("Server Name", "Your servers session name, as it appears in the server list.", false, "SessionName")]
			public string SessionName = "My ARK Server - Powered by AMP";

			[WebSetting("Map", "Which map the ARK server should start by default")]
			public string MapName = "TheIsland";

			/// <summary>
			/// Has no WebSetting attribute; it is the install root, also exposed as BaseDirectory
			/// and given to steamcmd as WorkingDirectory, and the executable resolves to this path
			/// plus the app id plus an OS-specific relative path.
			/// </summary>
			public string SteamCMDPath = "./arkSE/";

			// Misc Server Settings
			[WebSetting("Custom Settings", "Additional settings not specified via the game settings")]
			public Dictionary<string, string> CustomSettings = new Dictionary<string, string>();

			[WebSetting("Custom Flags", "For additional flags to be specified after the main settings in the command line arguments")]
			public string CustomArgs = "";

			[WebSetting("Enable Battleye", "Enable Anticheat")]
			public bool EnableBattlEye = true;

			[WebSetting("Enable Vivox", "Enable Vivox on Steam-only servers")]
			public bool EnableVivox = true;

			[WebSetting("RCON Connection Delay", "How many seconds to wait before attempting to connect to RCON.")]
			public int RCONConnectDelay = 30;
		}

		public class GameSettings : SettingSectionStore
		{
			// Game settings
			[WebSetting("PvE Only", "Switch to PvE play, disabling PvP combat.", false, "serverPVE")]
			public bool EnablePVE = false;

			[WebSetting("Enable Hardcore Mode", "Reverts players to level 1 upon death", false, "serverHardcore")]
			public bool EnableHardcore = false;

			[WebSetting("PvP structure decay", "Decay structures over time in PvP mode", false, "PvPStructureDecay")]
			public bool PvPStructureDecat = false;

			[WebSetting("Force no HUD", "Disables the HUD for connected clients", false, "serverForceNoHud")]
			public bool ForceNoHUD = false;

			[WebSetting("Allow 3rd Person View", "Letting players use 3rd person gives them a visibility advantage.", false, "allowThirdPersonPlayer")]
			public bool AllowThirdPerson = false;

			[WebSetting("Proximity Voice Chat", "Only allow players to chat with those who are nearby", false, "proximityChat")]
			public bool ProximityVoice = false;

			[WebSetting("Show player map location", "Allow players to see exactly where they are on the map", false, "ShowMapPlayerLocation")]
			public bool ShowMapPlayerLocation = false;

			[WebSetting("Ban list URL", "Where to obtain a global banlist from for banned players.", false, "BanListURL")]
			public string BanListURL = "http://playark.com/banlist.txt";
		}

		public class NetworkSettings : SettingSectionStore
		{
			[ProvisionSetting("Game Port", "UDPPort", defaultValue: 7777)]
			[WebSetting("Game Port", "", false, "Port", "UDPPort", "", false, "", "UDP")]
			[RelatedSetting(nameof(IPBinding))]
			public int GamePort = 7777;

			[ProvisionSetting("Query Port", "UDPPort", defaultValue: 27015)]
			[WebSetting("Query Port", "", false, "QueryPort", "UDPPort", "", false, "", "UDP")]
			public int QueryPort = 27015;

			[ProvisionSetting("RCON Port", "TCPPort", defaultValue: 32330)]
			[WebSetting("RCON Port", "", false, "RCONPort", "TCPPort", "", false, "", "TCP")]
			public int RCONPort = 32330;

			[ProvisionSetting("IP Binding", "IPAddress", providerName: "ARK Server Address", defaultValue: "0.0.0.0", endpointUri: "steam://connect/{ARKModule.Network.QueryPort}")]
			[WebSetting("IP Binding", "", false, "MultiHome", "IPAddress")]
			[StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
			public string IPBinding = IPAddress.Any.ToString();
		}
	}
}
