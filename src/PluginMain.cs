/*
 * Loads the plugin settings, registers the installed-item table and fixes the list of active
 * stores according to the host application's type. It then starts creating every active store in
 * the background. Each store is resolved from the container, initialised, then added to a
 * concurrent map keyed by its Id. That map is shared with the web methods object built from the
 * same container. InitAsync registers this object as the store repository and returns the web
 * methods, and PostInitAsync returns the pending creation task, so awaiting it waits for every
 * started store init to finish or fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ModuleShared;
using StorePlugin.Stores;
using Unity;
using Unity.Resolution;

namespace StorePlugin
{
	public class PluginMain : AMPPlugin, IStoreRepository
	{

		private readonly Settings settings;

		private readonly IUnityContainer container;
		private readonly IFeatureManager features;

		private readonly WebMethods webMethods;

		private readonly ConcurrentDictionary<string, StoreBase> stores = new();

		private readonly Task _storeInitTask;

		public PluginMain(
			IConfigSerializer config,
			IApplicationWrapper app,
			IDataStoreProvider datastore, // Required!
			IUnityContainer container,
			IFeatureManager features
		)
		{
			settings = config.Load<Settings>();

			// initialize this store table first!
			datastore.RegisterRecordType<InstalledItem>();

			this.container = container;
			this.features = features;

			// If we're the target server, we don't need to init any stores - just the AMP Themes Store,
			// which is enabled by default.
			if (app.GetType().Name == "CompositeServerStatus")
			{
				// The loaded list is replaced in both branches, so the host type alone decides
				// which stores start.
				settings.Stores.ActiveStores.Clear();
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.AmpThemesStore);
			}
			else
			{
				settings.Stores.ActiveStores.Clear();
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_SpiGet);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Modrinth);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Hangar);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.CurseForge);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Steam_Workshop);
			}

			// start store init tasks
			_storeInitTask = Task.WhenAll(settings.Stores.ActiveStoreTypes.Select(InstantiateStore));
			// WebMethods gets the dictionary object itself before any store has finished its init,
			// so it sees each store once that store is added.
			webMethods = container.Resolve<WebMethods>(
				new ParameterOverride("stores", stores),
				new ParameterOverride("settings", settings)
			);
		}

		/// <summary>
		/// A null type is skipped, and a resolved object that is not a StoreBase is dropped without
		/// error. Only a type whose direct base is StoreBase passes; a class deriving from another
		/// store throws. A throw here faults the WhenAll task that PostInitAsync returns.
		/// </summary>
		private async Task InstantiateStore(Type storeType)
		{
			if (storeType is null) return;

			if (storeType.BaseType != typeof(StoreBase))
				throw new ArgumentException($"Type {storeType.FullName} is not a valid store type. It must inherit from {nameof(StoreBase)}.");

			var instance = container.Resolve(storeType);
			if (instance is not StoreBase storeInstance)
				return;

			await storeInstance.InitAsync();

			// Keyed by type name, which matches StoreBase.Id; stores finish their init at the same
			// time, hence the concurrent dictionary. A duplicate throws, so registering the same type
			// twice fails.
			RegisterStore(storeInstance);
		}

		public override Task<WebMethodsBase> InitAsync()
		{
			// register store repository feature.
			features.RegisterFeature<IStoreRepository>(this);

			return Task.FromResult<WebMethodsBase>(webMethods);
		}
		
		public override Task PostInitAsync()
		{
			return _storeInitTask; // all stores are registered...
		}


		public IEnumerable<StoreBase> GetStores()
		{
			return stores.Values;
		}

		public void RegisterStore(StoreBase store)
		{
			if (!stores.TryAdd(store.Id, store))
				throw new ArgumentException($"A store named {store.Id} is already registered.");
		}

		/// <summary>
		/// Goes through the same path as startup, so the store's InitAsync completes before it
		/// becomes visible in GetStores.
		/// </summary>
		public async Task RegisterStore(Type storeType)
		{
			await InstantiateStore(storeType);
		}
		
		public Task RegisterStore<T>()
		where T : StoreBase, new()
		{
			return RegisterStore(typeof(T));
		}


		public override IEnumerable<SettingStore> SettingStores
		{
			get { yield return settings; }
		}

		public override bool HasFrontendContent
		{
			// After the constructor, the list always holds at least one store, so this is true
			// unless the list is emptied later.
			get { return (settings.Stores.ActiveStores.Count > 0); }
		}


		[ScheduleableTask("Update all store entries","Store")]
		public Task<RunningTask> InstallAllUpdates()
		{
			return webMethods.UpdateEverything();
		}
	}
}
