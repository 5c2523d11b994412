/*
 * Exposes the store plugin to the web interface as JSON methods, each gated by one of three
 * permissions. Every call picks a store by name from the shared dictionary, so an unknown name
 * throws KeyNotFoundException from the indexer. Browsing, search and install calls read that
 * store's saved filter selections from the settings and pass them to the store's filter-aware
 * methods, and SetStoreFilterSelections writes those selections back. UpdateEverything runs the
 * per-store bulk updates inside one background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ModuleShared;

namespace StorePlugin
{
	class WebMethods : WebMethodsBase
	{
		/// <summary>
		/// Values used by the RequiresPermissions attributes on each method below.
		/// </summary>
		public enum StorePermissions
		{
			BrowseStores = 0,
			InstallStoreEntries = 1,
			UpdateStoreEntries = 2
		}

		/// <summary>
		/// Shared with the code that constructs this class; lookups read whatever stores it holds
		/// at call time.
		/// </summary>
		private ConcurrentDictionary<string, StoreBase> Stores;
		private IRunningTasksManager Tasks;
		private ILogger Log;
		private Settings ModSettings;

		public WebMethods(ConcurrentDictionary<string, StoreBase> stores, IRunningTasksManager tasks, ILogger log, Settings settings)
		{
			Stores = stores;
			Tasks = tasks;
			Log = log;
			ModSettings = settings;
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public IEnumerable<IStoreInfo> GetAvailableStores()
		{
			// ConcurrentDictionary.Values returns a snapshot, so stores added later are not in an
			// earlier result.
			return Stores.Values;
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public IEnumerable<string> GetStoreFilterKeys(string StoreName)
		{
			return Stores[StoreName].GetSupportedFilterKeys();
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<IEnumerable<string>> GetStoreFilterValues(string StoreName, string FilterKey)
		{
			// With no saved selections storeFilters stays null and null is passed on as the
			// selection.
			ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters);
			return Stores[StoreName].GetAvailableFilterValues(FilterKey, storeFilters?.Selected);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<IEnumerable<IStoreCategory>> GetStoreCategories(string StoreName)
		{
			ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters);
			Dictionary<string, string> selected = storeFilters?.Selected;
			return Stores[StoreName].GetCategoriesWithFilters(EmptyStoreEntryType.Instance, selected);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<PagedRecords<IStoreEntry>> GetStoreEntriesForCategory(string StoreName, string CategoryId, string CategoryType = "", int page = 0, int pageSize = 50)
		{
			ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters);
			Dictionary<string, string> selected = storeFilters?.Selected;
			return Stores[StoreName].GetEntriesForCategoryWithFilters(EmptyStoreEntryType.Instance, CategoryId, CategoryType, selected, page, pageSize);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<PagedRecords<IStoreEntry>> SearchStore(string StoreName, string SearchQuery, int page = 0, int pageSize = 50)
		{
			ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters);
			Dictionary<string, string> selected = storeFilters?.Selected;
			return Stores[StoreName].SearchWithFilters(EmptyStoreEntryType.Instance, SearchQuery, selected, page, pageSize);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<RunningTask> InstallStoreEntry(string StoreName, string EntryId)
		{
			Log.Activity($"User requested installation of store entry {EntryId} from store {StoreName}");
			ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters);
			Dictionary<string, string> selected = storeFilters?.Selected;
			return Stores[StoreName].InstallEntryWithFilters(EntryId, selected);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<ActionResult> UninstallStoreEntry(string StoreName, string EntryId)
		{
			Log.Activity($"User requested uninstallation of store entry {EntryId} from store {StoreName}");
			// Uninstall, update, entry lookup and the disable and auto-update toggles take no
			// filter selections.
			return Stores[StoreName].DeleteEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateStoreEntry(string StoreName, string EntryId)
		{
			Log.Activity($"User requested update of store entry {EntryId} from store {StoreName}");
			return Stores[StoreName].UpdateEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<IStoreEntry?> GetStoreEntry(string StoreName, string EntryId)
		{
			return Stores[StoreName].GetEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task SetStoreEntryDisabled(string StoreName, string EntryId, bool Disabled)
		{
			Log.Activity($"User set disabled to {Disabled} for store entry {EntryId} from store {StoreName}");
			return Stores[StoreName].SetEntryDisabled(EntryId, Disabled);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task SetStoreEntryAutoUpdate(string StoreName, string EntryId, bool AutoUpdate)
		{
			Log.Activity($"User set auto-update to {AutoUpdate} for store entry {EntryId} from store {StoreName}");
			return Stores[StoreName].SetEntryAutoUpdate(EntryId, AutoUpdate);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public ActionResult ClearStoreData(string StoreName)
		{
			Log.Activity($"User requested clearing of store data and cache for {StoreName}");
			Stores[StoreName].ClearStoreData();
			return ActionResult.Success;
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateStoreEntries(string StoreName)
		{
			return Stores[StoreName].UpdateAllEntries();
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateEverything()
		{
			// Returns the RunningTask at once, while the delegate does the work. Stores are
			// updated one after another, and the first failed store ends the task as Failed with
			// its name and reason, skipping the rest.
			return Task.FromResult(Tasks.CreateTask("Updating all stores", "Updating all store entries", false, false).RunAsync(async (task) =>
			{
				Log.Activity("User requested update of all store entries from all stores");
				// The filter runs lazily, so CanUpdate is read when the loop starts inside the
				// task.
				var stores = Stores.Values.Where(s => s.CanUpdate);
				foreach (var store in stores)
				{
					task.Speed = "Updating " + store.Name + " store entries...";
					var res = await store.UpdateAllEntries();
					if (!res.Status)
					{
						task.End(TaskState.Failed, "Failed to update store " + store.Name + ": " + res.Reason);
						return;
					}
				}
				task.End(TaskState.Completed, "");
			}));
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Dictionary<string, string> GetStoreFilterSelections(string StoreName)
		{
			if (ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var storeFilters))
			{
				// Returns a copy so the caller cannot change the stored settings through it.
				return new Dictionary<string, string>(storeFilters.Selected);
			}
			return new Dictionary<string, string>();
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public void SetStoreFilterSelections(string StoreName, Dictionary<string, string> Filters)
		{
			// A null map clears the store's selections rather than being rejected.
			if (Filters == null) Filters = new Dictionary<string, string>();

			if (!ModSettings.Stores.StoreFilterSelections.TryGetValue(StoreName, out var entry))
			{
				entry = new Settings.StoreSettings.StoreEntryFilterSelections();
				ModSettings.Stores.StoreFilterSelections[StoreName] = entry;
			}
			// Stores a copy so later changes to the caller's dictionary do not reach the settings.
			entry.Selected = new Dictionary<string, string>(Filters);

			// Raises a settings-modified notice for the Stores section so the change is picked up.
			ModSettings.NotifySettingModified(this,
				new SettingModifiedEventArgs(() => ModSettings.Stores));
		}


	}
}
