// Stand-in for the host panel's SDK (assembly ModuleShared): the plug-in base class, web method and
// settings types, and the host services' interfaces, with only the members the plug-in calls.
using System.Linq.Expressions;

namespace ModuleShared
{
	public abstract class AMPPlugin
	{
		public virtual Task<WebMethodsBase> InitAsync() => Task.FromResult<WebMethodsBase>(null!);
		public virtual Task PostInitAsync() => Task.CompletedTask;
		public virtual IEnumerable<SettingStore> SettingStores => [];
		public virtual bool HasFrontendContent => false;
	}

	/// <summary>The host serves each [JSONMethod] of a subclass as a web API call.</summary>
	public abstract class WebMethodsBase { }

	[AttributeUsage(AttributeTargets.Method)]
	public class JSONMethodAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class RequiresPermissionsAttribute(object permission) : Attribute
	{
		public object Permission => permission;
	}

	/// <summary>Marks a plug-in method that the host's scheduler can run.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ScheduleableTaskAttribute(string description, string category) : Attribute
	{
		public string Description => description;
		public string Category => category;
	}

	/// <summary>Settings of this enum type are saved by name rather than by number.</summary>
	public class WriteAsStringAttribute : Attribute { }

	public abstract class SettingStore
	{
		/// <summary>Raised when a plug-in reports a change, so the host can save and show it.</summary>
		public event EventHandler<SettingModifiedEventArgs>? SettingModified;

		public void NotifySettingModified(object sender, SettingModifiedEventArgs e) => SettingModified?.Invoke(sender, e);
	}

	public abstract class SettingSectionStore { }

	public class SettingModifiedEventArgs(Expression<Func<object>> setting) : EventArgs
	{
		/// <summary>Names the setting that changed, e.g. () => settings.Stores.</summary>
		public Expression<Func<object>> Setting => setting;
	}

	public class EventArgs<T>(T value) : EventArgs
	{
		public T Value => value;
	}

	public interface IConfigSerializer
	{
		T Load<T>() where T : new();
	}

	public interface IFeatureManager
	{
		void RegisterFeature<T>(T feature);
	}

	public interface ILogger
	{
		void Activity(string message);
		void Warning(string message);
	}

	public interface IApplicationWrapper
	{
		string BaseDirectory { get; }
	}

	/// <summary>An application that can be brought to a quiet state; the plug-in only tests for it.</summary>
	public interface IQuiescable { }

	[Flags]
	public enum SupportedStores
	{
		None = 0,
		Spiget = 1,
		Modrinth = 2,
		Hangar = 4,
		CurseForge = 8,
		SteamWorkshop = 16
	}

	/// <summary>Implemented by a game instance's application to say which stores it supports and how.</summary>
	public interface IStoreConfigProvider
	{
		SupportedStores StoresSupported { get; }
		/// <summary>The folder under the base directory that the store installs into, or null for its default.</summary>
		string? GetStoreDownloadLocation(string storeId);
		/// <summary>The game's id on that store (a CurseForge game id, a Steam app id), or null.</summary>
		string? GetStoreGameId(string storeId);
	}

	public interface IDataStoreProvider
	{
		void RegisterRecordType<T>();
		IEnumerable<T> Table<T>();
		IEnumerable<T> Get<T>();
		IEnumerable<T> Get<T>(Func<T, bool> predicate);
		void Add<T>(T record);
		void Update<T>(T record);
		void DeleteRange<T>(Func<T, bool> predicate);
	}
}
