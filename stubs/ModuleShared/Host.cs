// Stand-ins for the host panel's services, which the host hands to the plug-in through its Unity
// container: an in-memory data store, a tasks manager, a console logger, a settings loader, a feature
// registry, and the two kinds of application (the controller and a game instance).
using Unity;

namespace ModuleShared
{
	public class InMemoryDataStore : IDataStoreProvider
	{
		private readonly Dictionary<Type, List<object>> tables = new();

		private List<object> TableOf<T>() => tables.TryGetValue(typeof(T), out var table)
			? table : throw new InvalidOperationException($"Record type {typeof(T).Name} is not registered.");

		public void RegisterRecordType<T>()
		{
			lock (tables) tables.TryAdd(typeof(T), new List<object>());
		}

		public IEnumerable<T> Table<T>() => Get<T>();

		public IEnumerable<T> Get<T>() => Get<T>(_ => true);

		public IEnumerable<T> Get<T>(Func<T, bool> predicate)
		{
			lock (tables) return TableOf<T>().Cast<T>().Where(predicate).ToList();
		}

		public void Add<T>(T record)
		{
			lock (tables) TableOf<T>().Add(record!);
		}

		/// <summary>Records are held by reference, so an update only checks that the record is stored.</summary>
		public void Update<T>(T record)
		{
			lock (tables)
				if (!TableOf<T>().Contains(record!)) throw new InvalidOperationException("The record is not in the data store.");
		}

		public void DeleteRange<T>(Func<T, bool> predicate)
		{
			lock (tables) TableOf<T>().RemoveAll(r => predicate((T)r));
		}
	}

	public class RunningTasksManager : IRunningTasksManager
	{
		private readonly List<RunningTask> tasks = new();

		public RunningTask CreateTask(string title) => Track(new RunningTask(title));

		public RunningTask CreateTask(string identifier, string name, bool showProgressInUI, bool allowCancel, bool individualized = false)
			=> Track(new RunningTask(name));

		private RunningTask Track(RunningTask task)
		{
			lock (tasks) tasks.Add(task);
			return task;
		}

		/// <summary>Waits until every task created so far, and any created meanwhile, has ended; returns them and forgets them.</summary>
		public async Task<List<RunningTask>> WaitForAllAsync()
		{
			var done = new List<RunningTask>();
			while (true)
			{
				RunningTask[] open;
				lock (tasks)
				{
					open = tasks.ToArray();
					tasks.Clear();
				}
				if (open.Length == 0) return done;
				await Task.WhenAll(open.Select(t => t.Ended));
				done.AddRange(open);
			}
		}
	}

	public class ConsoleLogger : ILogger
	{
		public void Activity(string message) => Console.Error.WriteLine("[Activity] " + message);
		public void Warning(string message) => Console.Error.WriteLine("[Warning] " + message);
	}

	/// <summary>Nothing is saved between runs, so every load creates the settings with their defaults.</summary>
	public class ConfigSerializer : IConfigSerializer
	{
		public T Load<T>() where T : new() => new T();
	}

	public class FeatureManager : IFeatureManager
	{
		public Dictionary<Type, object> Features { get; } = new();

		public void RegisterFeature<T>(T feature) => Features[typeof(T)] = feature!;
	}

	/// <summary>The controller's application; the plug-in recognises it by this type name.</summary>
	public class CompositeServerStatus(string baseDirectory) : IApplicationWrapper
	{
		public string BaseDirectory => baseDirectory;
	}

	/// <summary>A game instance's application: every store supported, default folders, its game's ids.</summary>
	public class GameInstanceApplication(string baseDirectory) : IApplicationWrapper, IStoreConfigProvider
	{
		public string BaseDirectory => baseDirectory;
		public SupportedStores StoresSupported { get; set; } = SupportedStores.Spiget | SupportedStores.Modrinth
			| SupportedStores.Hangar | SupportedStores.CurseForge | SupportedStores.SteamWorkshop;
		public Dictionary<string, string> GameIds { get; } = new() { ["CurseForgeStore"] = "432", ["SteamWorkshopStore"] = "4000" };

		public string? GetStoreDownloadLocation(string storeId) => null;
		public string? GetStoreGameId(string storeId) => GameIds.GetValueOrDefault(storeId);
	}

	public static class Host
	{
		/// <summary>The host's container: its services, the application and the container itself.</summary>
		public static IUnityContainer CreateContainer(IApplicationWrapper app)
		{
			var container = new UnityContainer();
			container.RegisterInstance<IConfigSerializer>(new ConfigSerializer());
			container.RegisterInstance(app);
			container.RegisterInstance<IDataStoreProvider>(new InMemoryDataStore());
			container.RegisterInstance<IRunningTasksManager>(new RunningTasksManager());
			container.RegisterInstance<ILogger>(new ConsoleLogger());
			container.RegisterInstance<IFeatureManager>(new FeatureManager());
			return container;
		}
	}
}
