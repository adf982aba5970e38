// Stand-in for the AMP panel, doing its part and no more: it creates the module's services, loads ModuleMain
// as the panel does, prints the console as it grows, and hands typed lines on to the module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using ARKModule;
using ModuleShared;

namespace AMP
{
	public class Logger : ILogger
	{
		public void Debug(string message) => Console.WriteLine($"[Debug] {message}");
		public void Info(string message) => Console.WriteLine($"[Info] {message}");
		public void Warning(string message) => Console.WriteLine($"[Warning] {message}");
		public void ConsoleOutput(string message) => Console.WriteLine($"[Console] {message}");
		public void Chat(string user, string message) => Console.WriteLine($"[Chat] {user}: {message}");
	}

	// Loads a store from <name>/<store type>.json in the working folder; defaults where there is none.
	public class ConfigSerializer : IConfigSerializer
	{
		public T Load<T>(string name, bool createIfMissing) where T : new()
		{
			var path = Path.Combine(name, typeof(T).Name + ".json");
			return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true }) : new T();
		}
	}

	public class PlatformInfo : IPlatformInfo
	{
		public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
	}

	public class RunningTasksManager : IRunningTasksManager
	{
		public RunningTask CreateTask(string name, string description, bool isPrimary, bool isIndeterminate, bool isCancellable, Action onCancel, bool isHidden)
		{
			Console.WriteLine($"[Task] {name} {description}");
			return new RunningTask();
		}
	}

	// Makes each plugin once.
	public class FeatureManager : IFeatureManager
	{
		private readonly Dictionary<Type, object> features = new Dictionary<Type, object>();

		public T RequestFeature<T>()
		{
			if (!this.features.TryGetValue(typeof(T), out var feature))
			{
				this.features[typeof(T)] = feature = Activator.CreateInstance<T>();
			}
			return (T)feature;
		}
	}

	public static class Program
	{
		public static IApplicationWrapper Load(out WebMethodsBase api)
		{
			var module = new ModuleMain(new Logger(), new ConfigSerializer(), new PlatformInfo(), new RunningTasksManager(), new FeatureManager());
			module.Init(out var application, out api);
			((IHasReadableConsole)application).ConsoleEntryAdded += (s, e) => Console.WriteLine($"{e.Source}> {e.Contents}");
			module.PostInit();
			return application;
		}

		public static void Main()
		{
			var application = Load(out var api);
			var users = (IHasSimpleUserList)application;
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Trim().Split(' ', 2);
				var call = new object[] { application, api }.Select(o => (Target: o, Method: o.GetType().GetMethod(words[0]))).FirstOrDefault(c => c.Method != null);
				if (words[0] == "status")
				{
					Console.WriteLine($"State: {application.State}; players {users.Users.Count}/{users.MaxUsers}: {string.Join(", ", users.Users.Select(u => $"{u.SessionID}. {u.Name} ({u.Id})"))}");
				}
				else if (call.Method == null)
				{
					((IHasWriteableConsole)application).WriteLine(line);
				}
				else
				{
					try
					{
						Console.WriteLine(call.Method.Invoke(call.Target, call.Method.GetParameters().Length == 0 ? null : words.Skip(1).ToArray()) ?? "Done");
					}
					catch (Exception e)
					{
						Console.WriteLine($"Error: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
					}
				}
			}
			if (application.State != ApplicationState.Stopped)
			{
				application.Stop();
				SpinWait.SpinUntil(() => application.State == ApplicationState.Stopped, 30000);
			}
		}
	}
}
