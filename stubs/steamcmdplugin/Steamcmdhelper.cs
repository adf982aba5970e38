// Stand-in for the AMP panel's SteamCMD plugin. Steam can't be reached here: it installs an app from the local
// depot folder that the environment variable ARK_DEPOT names, where the app's files stand in a folder named by its ID.
using System;
using System.IO;
using ModuleShared;

namespace steamcmdplugin
{
	public class Steamcmdhelper
	{
		public class AppInfo
		{
			public int ID;
		}

		public class UpdateProgressChangedEventArgs : EventArgs
		{
			public bool Finished;
			public bool Error;
		}

		public class ConsoleOutputEventArgs : EventArgs
		{
			public string Data;
		}

		public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;
		public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;

		public AppInfo CurrentApp;
		public string WorkingDirectory;

		public AppInfo GetAppInfo(int id) => new AppInfo { ID = id };

		// Copies the depot's folder for CurrentApp into WorkingDirectory/<ID>/; done before it returns.
		public RunningTask UpdateAndInstallApplication(string name, string branch)
		{
			var id = this.CurrentApp.ID.ToString();
			var source = Path.Combine(Environment.GetEnvironmentVariable("ARK_DEPOT") ?? "", id);
			var task = new RunningTask();
			this.Output($"Installing app {id} ({name}) from the depot");
			if (!Directory.Exists(source))
			{
				this.Output($"Error! App '{id}' is not in the depot.");
				task.End(TaskState.Failed);
				this.UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Error = true });
				return task;
			}
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(this.WorkingDirectory, id, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
			this.Output($"Success! App '{id}' fully installed.");
			task.End(TaskState.Completed);
			this.UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = true });
			return task;
		}

		private void Output(string text)
		{
			this.SteamCMDConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs { Data = text });
		}
	}
}
