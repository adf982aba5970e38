// Stand-in for the AMP panel's module SDK (namespace ModuleShared): only what src/ uses, written from its callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
	public enum ApplicationState { Stopped, Starting, Running, Started, Stopping, Restarting, Updating, Failed }

	public enum SupportedOS { Windows, Linux }

	public enum TaskState { Running, Completed, Failed }

	public interface ILogger
	{
		void Debug(string message);
		void Info(string message);
		void Warning(string message);
		void ConsoleOutput(string message);
		void Chat(string user, string message);
	}

	public interface IConfigSerializer
	{
		T Load<T>(string name, bool createIfMissing) where T : new();
	}

	public interface IPlatformInfo
	{
		SupportedOS OS { get; }
	}

	public interface IFeatureManager
	{
		T RequestFeature<T>();
	}

	public interface IRunningTasksManager
	{
		RunningTask CreateTask(string name, string description, bool isPrimary, bool isIndeterminate, bool isCancellable, Action onCancel, bool isHidden);
	}

	public interface IApplicationWrapper
	{
		ApplicationState State { get; }
		string ApplicationName { get; }
		string ModuleName { get; }
		string BaseDirectory { get; set; }
		ActionResult Start();
		void Stop();
		void Restart();
		void Kill();
		RunningTask Update();
		ActionResult Sleep();
		bool IsGameServerInstalled();
	}

	public interface IHasReadableConsole
	{
		List<ConsoleEntry> ConsoleEntries { get; }
		event EventHandler<ConsoleEntry> ConsoleEntryAdded;
	}

	public interface IHasWriteableConsole
	{
		void WriteLine(string message);
	}

	public interface IHasSimpleUserList
	{
		List<SimpleUser> Users { get; }
		int MaxUsers { get; }
		event EventHandler<UserEventArgs> UserJoins;
		event EventHandler<UserEventArgs> UserLeaves;
	}

	public class RawString
	{
		private readonly string text;

		public RawString(string text)
		{
			this.text = text;
		}

		public static implicit operator string(RawString raw) => raw.text;
	}

	public class ActionResult
	{
		public bool Status { get; private set; }
		public string Reason { get; private set; }

		public static ActionResult Success => new ActionResult { Status = true };

		public static ActionResult FailureReason(string reason) => new ActionResult { Reason = reason };

		public override string ToString() => this.Status ? "Success" : $"Failed: {this.Reason}";
	}

	public class RunningTask
	{
		public TaskState State;

		public static RunningTask Success => new RunningTask { State = TaskState.Completed };

		public void End(TaskState state)
		{
			this.State = state;
		}

		public override string ToString() => this.State.ToString();
	}

	public class ConsoleEntry
	{
		public string Contents;
		public string Source;
		public string Type;
		public DateTime Timestamp;
	}

	public class SimpleUser
	{
		public string Id;
		public string Name;
		public string SessionID;
		public DateTime JoinTime;
		public List<string> Tags;
	}

	public class UserEventArgs : EventArgs
	{
		public SimpleUser User { get; }

		public UserEventArgs(SimpleUser user)
		{
			this.User = user;
		}
	}

	public static class EventExtensions
	{
		public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);
	}

	public class AMPProcess : Process
	{
	}

	public abstract class WebMethodsBase
	{
	}

	public abstract class AppModule
	{
		public abstract bool HasFrontendContent { get; }
		public abstract IEnumerable<SettingStore> SettingStores { get; }
		public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
		public abstract void PostInit();
	}

	public abstract class AppServerBase
	{
		private readonly List<(MethodInfo Method, MessageHandlerAttribute Handler)> handlers;

		public ApplicationState State { get; set; }
		public AMPProcess ApplicationProcess { get; set; }
		public List<ConsoleEntry> ConsoleEntries { get; } = new List<ConsoleEntry>();
		public event EventHandler<ConsoleEntry> ConsoleEntryAdded;

		protected AppServerBase(object context)
		{
			this.handlers = this.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Select(m => (m, m.GetCustomAttribute<MessageHandlerAttribute>()))
				.Where(h => h.Item2 != null)
				.OrderBy(h => h.Item2.Priority)
				.ToList();
		}

		public void AddConsoleEntry(ConsoleEntry entry)
		{
			lock (this.ConsoleEntries)
			{
				this.ConsoleEntries.Add(entry);
			}
			this.ConsoleEntryAdded?.Invoke(this, entry);
		}

		public void InjectOuput(string source, string text)
		{
			this.AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
		}

		// Each line goes to the first message handler, lowest priority first, whose pattern matches and that takes it.
		public void ProcessOutput(string text)
		{
			foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
			{
				this.handlers.Any(h => h.Handler.Pattern.Match(line) is { Success: true } match && (bool)h.Method.Invoke(this, new object[] { match }));
			}
		}
	}

	public abstract class SettingSectionStore
	{
		// Each field's value under the command-line key that its WebSetting names; fields with no key are left out.
		public Dictionary<string, object> GetTaggedValues()
		{
			return this.GetType().GetFields()
				.Select(f => (Field: f, Setting: f.GetCustomAttribute<WebSettingAttribute>()))
				.Where(s => !string.IsNullOrEmpty(s.Setting?.Tag))
				.ToDictionary(s => s.Setting.Tag, s => s.Field.GetValue(this));
		}
	}

	public abstract class SettingStore
	{
		public Dictionary<string, SettingSectionStore> Sections => this.GetType().GetFields()
			.Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType))
			.ToDictionary(f => f.Name, f => (SettingSectionStore)f.GetValue(this));
	}

	public static class SelectionSources
	{
		public static List<string> IPSelectionSource() => NetworkInterface.GetAllNetworkInterfaces()
			.SelectMany(i => i.GetIPProperties().UnicastAddresses)
			.Select(a => a.Address.ToString())
			.ToList();
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class MessageHandlerAttribute : Attribute
	{
		public Regex Pattern { get; }
		public int Priority { get; }

		public MessageHandlerAttribute(string pattern, int priority = 100)
		{
			this.Pattern = new Regex(pattern);
			this.Priority = priority;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class WebSettingAttribute : Attribute
	{
		public string Tag { get; }

		public WebSettingAttribute(string name, string description, bool hidden = false, string tag = "", string inputType = "", string placeholder = "", bool readOnly = false, string suffix = "", string protocol = "")
		{
			this.Tag = tag;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class ProvisionSettingAttribute : Attribute
	{
		public ProvisionSettingAttribute(string name, string type = "", object defaultValue = null, string providerName = "", string endpointUri = "")
		{
		}
	}

	public class AMPDependencyAttribute : Attribute
	{
		public AMPDependencyAttribute(params string[] plugins)
		{
		}
	}

	public class ScheduleableTaskAttribute : Attribute
	{
		public ScheduleableTaskAttribute(string description)
		{
		}
	}

	public class StoreEncryptedAttribute : Attribute
	{
	}

	public class RelatedSettingAttribute : Attribute
	{
		public RelatedSettingAttribute(string setting)
		{
		}
	}

	public class StringSelectionSourceAttribute : Attribute
	{
		public StringSelectionSourceAttribute(Type source, string member)
		{
		}
	}

	public class JSONMethodAttribute : Attribute
	{
	}

	public class UserActionAttribute : Attribute
	{
		public UserActionAttribute(string description)
		{
		}
	}
}
