/*
 * Module entry point: the constructor loads the settings, Init creates the application and its web
 * methods, and PostInit fetches the steamcmd helper, points it at the install, and only then calls
 * ARKApp.PostInit, which subscribes to that helper's events.
 */
using System.Collections.Generic;
using ModuleShared;

using steamcmdplugin;

namespace ARKModule
{
	[AMPDependency("steamcmdplugin", "RCONPlugin")]
	public class ModuleMain : AppModule
	{

		internal ARKConfigStore ARKConfig;
		private ARKApplication ARKApp;

		internal ILogger log;
		internal IRunningTasksManager taskmgr;
		internal IConfigSerializer config;
		internal Steamcmdhelper steamcmd;
		internal SupportedOS os;
		internal IFeatureManager features;

		public override bool HasFrontendContent => false;

		public override IEnumerable<SettingStore> SettingStores => new List<SettingStore> { ARKConfig };

		public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
		{
			this.log = log;
			this.taskmgr = taskManager;
			this.config = config;
			this.os = currentPlatform.OS;
			this.features = features;

			// Loaded in the constructor so ARKConfig is ready before Init builds the application.
			this.ARKConfig = config.Load<ARKConfigStore>("", true);
		}

		public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
		{
			this.ARKApp = new ARKApplication(this);
			APIMethods = new WebMethods(this.ARKApp);
			Application = this.ARKApp;
		}

		public override void PostInit()
		{
			this.steamcmd = features.RequestFeature<Steamcmdhelper>();
			this.steamcmd.CurrentApp = this.steamcmd.GetAppInfo(376030);
			this.steamcmd.WorkingDirectory = this.ARKConfig.Server.SteamCMDPath;
			// SteamCMD console lines are passed to the application's console under the source
			// "SteamCMD".
			this.steamcmd.SteamCMDConsoleOutput += (s, e) => ARKApp.InjectOuput("SteamCMD", e.Data);

			this.ARKApp.PostInit();
		}
	}
}
