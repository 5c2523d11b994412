using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Web;
using System.IO;
using System.Formats.Tar;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace StorePlugin
{
	public abstract class StoreBase : IStoreInfo, IStoreFilterProvider
	{
		/// <summary>
		/// <c>Name</c> property for UI display.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// <c>Description</c> property for UI display.
		/// </summary>
		public abstract string Description { get; }

		/// <summary>
		/// <c>LogoUrl</c> property for UI display.
		/// </summary>
		public abstract string LogoUrl { get; }

		public abstract string BrandColor1 { get; }
		public abstract string BrandColor2 { get; }
		public abstract string BrandColor3 { get; }

		public abstract bool Unavailable { get; }

		public abstract bool CanInstall { get; }

		public abstract bool CanUninstall { get; }
		
		public abstract bool CanUpdate { get; }

		public abstract bool CanEnableDisable { get; }


		internal readonly IDataStoreProvider datastore;

		/// <summary>
		/// Public fields rather than events, so any holder can replace the whole handler list as
		/// well as add to it.
		/// </summary>
		public EventHandler<EventArgs<IStoreEntry>> BeforeInstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> AfterInstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> BeforeUninstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> AfterUninstallEntry;


		protected StoreBase(IApplicationWrapper app, IRunningTasksManager tasks,IDataStoreProvider datastore)
		{
			this.datastore = datastore;
			// Each store owns its own client with a 30 second timeout that applies to every
			// request it makes, downloads included.
			HttpClient = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
			App = app;
			// Null when the application does not implement IQuiescable; callers must check before
			// use.
			Quiescable = app as IQuiescable;
			RunningTasks = tasks;
		}

		/// <summary>
		/// The type name is the key stored in InstalledItem.StoreName, so renaming a store class
		/// orphans its installed records.
		/// </summary>
		public string Id => GetType().Name;

		public string UserAgent => "CaldaNix-AMP/2 (StorePlugin; " + Id + ")";

		public virtual string UnavailableReason => String.Empty;


		public virtual bool HasPaidEntries { get => false; }


		public virtual bool CanPreview { get => false; }

		public virtual Task InitAsync()
		{
			return Task.CompletedTask;
		}
		
		public virtual Task<IEnumerable<IStoreCategory>> GetCategoriesWithFilters(IStoreEntryType entryType,
			Dictionary<string, string> filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Default implementation falls back to base method (ignoring filters)
			return GetCategories(entryType, page, pageSize, cancellationToken);
		}

		public virtual Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType,
			string categoryId, string categoryType, Dictionary<string, string> filters, int page = 0, int pageSize = 50,
			CancellationToken cancellationToken = default)
		{
			// Default implementation falls back to base method (ignoring filters)
			return GetEntriesForCategory(entryType, categoryId, categoryType, page, pageSize, cancellationToken);
		}

		public virtual Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string> filters,
			CancellationToken cancellationToken = default)
		{
			// Default implementation falls back to base method (ignoring filters)
			return InstallEntry(id, cancellationToken);
		}
		public virtual Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm,
			Dictionary<string, string> filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Default implementation falls back to base method (ignoring filters)
			return Search(entryType, searchTerm, page, pageSize, cancellationToken);
		}
		public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

		public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

		public abstract Task<IStoreEntry> GetEntry(string id, CancellationToken cancellationToken = default);

		public virtual bool IsInstalled(string id)
		{
			// Matches on both entry id and store, since different stores can use the same entry
			// id.
			return datastore.Table<InstalledItem>().Any(i => i.EntryId == id && i.StoreName == Id);
		}

		public abstract Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default);

		public virtual Task<PagedRecords<IStoreEntry>> GetUpdates(int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			return GetInstalledEntries(true, page, pageSize, cancellationToken);
		}

		public virtual Task<PagedRecords<IStoreEntry>> GetInstalledEntries(int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			return GetInstalledEntries(false, page, pageSize, cancellationToken);
		}

		/// <summary>
		/// Calls GetEntryForUpdateCheck once per installed item, so cost grows with the number of
		/// installs before paging is applied.
		/// </summary>
		public virtual async Task<PagedRecords<IStoreEntry>> GetInstalledEntries(bool updatesOnly, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Get installed items from database
			var installedItems = datastore.Get<InstalledItem>(i => i.StoreName == Id).ToList();
			var installedEntries = new List<IStoreEntry>();

			foreach (var item in installedItems)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// Use filters if they exist, otherwise call base method
				var entry = await GetEntryForUpdateCheck(item, cancellationToken);

				// Entries the store no longer returns are dropped from the list rather than
				// reported.
				if (entry != null)
				{
					// Set install status and version info
					PopulateInstallInfo(entry);
					
					// If we want updates only, filter by UpdateAvailable
					if (!updatesOnly || entry.UpdateAvailable)
					{
						installedEntries.Add(entry);
					}
				}
			}

			// Sort by update available first, then by name
			var sortedEntries = installedEntries
				.OrderByDescending(e => e.UpdateAvailable)
				.ThenBy(e => e.Name)
				.ToList();

			// At the moment, we're returning all records and then paginating them in memory; would be best to check if we can limit this server-side
			return PagedRecords<IStoreEntry>.From(sortedEntries, pageSize, page);
		}

		/// <summary>
		/// Virtual method to allow stores to override how entries are retrieved for update checking.
		/// Default implementation uses GetEntry(), but stores can override to use GetEntryWithFilters() for filter-aware update checking.
		/// </summary>
		/// <param name="installedItem">The installed item with its stored filters</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>The entry to check for updates, or null if not found</returns>
		protected virtual async Task<IStoreEntry> GetEntryForUpdateCheck(InstalledItem installedItem, CancellationToken cancellationToken = default)
		{
			// Items saved with filters are checked against the filtered variant so the update
			// check compares like with like.
			if (installedItem.Filters is { Count: > 0 })
			{
				var filteredEntry = await GetEntryWithFilters(installedItem.EntryId, installedItem.Filters, cancellationToken);
				// If we have filters but got no filtered version, return the unfiltered version
				return filteredEntry ?? await GetEntry(installedItem.EntryId, cancellationToken);
			}
			else
			{
				return await GetEntry(installedItem.EntryId, cancellationToken);
			}
		}
		
		protected virtual Task<IStoreEntry> GetEntryWithFilters(string id, Dictionary<string, string> filters, CancellationToken cancellationToken = default)
		{
			return GetEntry(id, cancellationToken);
		}

		/// <summary>
		/// Find the installed item for a given id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public virtual InstalledItem FindInstalledItem(string id)
		{
			return datastore.Get<InstalledItem>(i => i.EntryId == id && i.StoreName == Id).FirstOrDefault();
		}

		
		/// <summary>
		/// Override this method to clear any cached data needed to ensure the store is working properly.
		/// This is called when the user requests that the cache be cleared.
		/// </summary>
		public virtual void ClearCache()
		{
			// do nothing by default
		}
		
		/// <summary>
		/// Clears all data for this store
		/// </summary>
		public virtual void ClearStoreData()
		{
			// get a list of all of the installed items for this store
			var storeId = Id;
			var items = datastore.Get<InstalledItem>(i => i.StoreName == storeId).ToList();

			// Resolved once so every file path can be checked as lying under the base directory.
			var basePath = Path.GetFullPath(App.BaseDirectory);
			// Windows paths compare without case, so prefix checks and lookups must too.
			var comparison = OperatingSystem.IsWindows()
				? StringComparison.OrdinalIgnoreCase
				: StringComparison.Ordinal;

			foreach (InstalledItem item in items)
			{
				foreach (string path in item.EntryInstalledFiles ?? [])
				{
					string normalized = path
						.Replace('/', Path.DirectorySeparatorChar)
						.Replace('\\', Path.DirectorySeparatorChar)
						.TrimStart(Path.DirectorySeparatorChar); // avoid "/foo" being treated as an absolute path

					// GetFullPath resolves ".." segments, so the StartsWith check below sees the
					// real target.
					string fullPath = Path.GetFullPath(Path.Combine(App.BaseDirectory, item.Disabled ? GetEffectiveDisabledPluginsDir() : GetEffectivePluginsDir(), normalized));

					// Paths that resolve outside the base directory are skipped, never deleted; the
					// trailing separator keeps a sibling such as "instance2" from passing as "instance".
					if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, comparison))
						continue;

					if (!File.Exists(fullPath))
						continue;

					try
					{
						// Clearing read-only on Windows, where File.Delete fails on read-only
						// files.
						if (OperatingSystem.IsWindows())
							File.SetAttributes(fullPath, FileAttributes.Normal);

						// Failures are swallowed so one locked file does not stop the rest of the
						// cleanup.
						File.Delete(fullPath);
					}
					catch
					{
					}
				}
			}

			// delete the items...
			datastore.DeleteRange<InstalledItem>(i => i.StoreName == storeId);


			// clear cache...
			ClearCache();
		}


		public virtual async Task<RunningTask> UpdateEntry(string id, CancellationToken cancellationToken = default)
		{
			// Update is delete then install; checking installed state first avoids a fresh install
			// under the update name.
			if (!IsInstalled(id)) return RunningTask.FailureReason($"Entry {id} is not installed.");

			// get the entry for this id...
			IStoreEntry entry = await GetEntry(id, cancellationToken);
			if (entry == null) return RunningTask.FailureReason($"No such entry with id {id}");

			// The filters the entry was installed with are read before its record is deleted, so
			// the update installs the same variant that the update check looked up.
			var filters = FindInstalledItem(id)?.Filters;

			// uninstall first...
			var uninstalled = await DeleteEntry(id, cancellationToken);
			if (uninstalled.Status == false)
				return RunningTask.FailureReason($"Failed to uninstall {id}: {uninstalled.Reason}");

			AfterUninstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

			return await InstallEntryWithFilters(id, filters, cancellationToken);
		}


		
		
		public virtual Task SetEntryAutoUpdate(string id, bool autoUpdate)
		{
			var installedItem = FindInstalledItem(id);
			if (installedItem == null) return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

			installedItem.AutoUpdate = autoUpdate;
			datastore.Update(installedItem);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Any store entries with AutoUpdate = true should be automatically updated
		/// in this method.
		/// </summary>
		/// <returns></returns>
		public virtual Task<RunningTask> UpdateAllEntries(CancellationToken cancellationToken = default)
		{
			// Only the first page of 50 updates is fetched, so more pending updates than that need
			// another run.
			return Task.FromResult(RunningTasks.CreateTask(
				identifier: "StorePlugin.UpdateAllEntries",
				name: "Updating all entries in store",
				showProgressInUI: true,
				allowCancel: false,
				individualized: false
			).RunAsync(async (t) =>
			{
				// get all the updates...
				var updateResult = await GetUpdates(0, 50, cancellationToken);
				int i = 0;
				bool failed = false;

				int numRecords = updateResult.Records.Count();
				if (updateResult.TotalCount == 0)
				{
					t.End(TaskState.Completed, "No updates available.");
					return;
				}

				t.HideFromUI = false;
				// update them all...
				foreach (var entry in updateResult.Records)
				{
					cancellationToken.ThrowIfCancellationRequested();
					i++;
					// With 4 records the progress goes 25, 50, 75, 100.
					t.ProgressPercent = (int)(((double)i / numRecords) * 100);
					t.Speed = $"Updating {i}/{numRecords} store items...";
					if (t.CancelPending)
						break;

					if (entry.IsInstalled && entry.UpdateAvailable)
					{
						var entryUpdateResult = await UpdateEntry(entry.Id, cancellationToken);
						if (entryUpdateResult.Status == false)
						{
							// The loop continues after a failure; the task ends Failed, not Completed.
							failed = true;
							t.End(TaskState.Failed, $"Failed to update entry {entry.Id}: {entryUpdateResult.Reason}");
						}
					}
				}

				if (!failed)
					t.End(TaskState.Completed, "");
			}));
		}
		
		
		internal HttpClient HttpClient { get; }
		internal IApplicationWrapper App { get; }
		internal IQuiescable Quiescable { get; }
		internal IRunningTasksManager RunningTasks { get; }
		
		
		internal virtual void PopulateInstallInfo(IStoreEntry entry)
		{
			var installedItem = FindInstalledItem(entry.Id);
			// Disabled and AutoUpdate are only set when installed; otherwise the entry keeps
			// whatever values it came with.
			if (installedItem != null)
			{
				entry.IsInstalled = true;
				entry.InstalledVersion = installedItem.InstalledVersion;
				entry.InstalledDate = installedItem.InstalledOn;
				entry.Disabled = installedItem.Disabled;
				entry.AutoUpdate = installedItem.AutoUpdate;
			}
			else
			{
				entry.IsInstalled = false;
				entry.InstalledVersion = string.Empty;
				entry.InstalledDate = null;
			}
		}
		
		public abstract Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default);


		public abstract Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default);


		public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

		/// <summary>
		/// Default implementation returns empty collection. Override in stores that support filtering.
		/// </summary>
		public virtual IEnumerable<string> GetSupportedFilterKeys()
		{
			return [];
		}

		/// <summary>
		/// Default implementation returns empty collection. Override in stores that support filtering.
		/// </summary>
		public virtual Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey)
		{
			return Task.FromResult<IEnumerable<string>>([]);
		}

		/// <summary>
		/// Default implementation calls basic method. Override for dependent filtering.
		/// </summary>
		public virtual Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
		{
			return GetAvailableFilterValues(filterKey);
		}

		protected const string PopularMetaCategory = "__POPULAR__";
		protected const string InstalledMetaCategory = "__INSTALLED__";

		protected IStoreConfigProvider? StoreConfig => App as IStoreConfigProvider;

		/// <summary>The store's default folder, where its entries are installed unless the application names another.</summary>
		protected virtual string DefaultDir => "";

		protected string GetEffectivePluginsDir()
		{
			// An empty or whitespace configured location falls back to the store's default folder
			// (such as "plugins") under the application base directory.
			if (string.IsNullOrWhiteSpace(StoreConfig?.GetStoreDownloadLocation(Id)))
				return DefaultDir;
			return StoreConfig.GetStoreDownloadLocation(Id)!;
		}

		protected string GetEffectiveDisabledPluginsDir()
		{
			if (string.IsNullOrWhiteSpace(StoreConfig?.GetStoreDownloadLocation(Id)))
				return DefaultDir + ".disabled";
			// The disabled folder is always derived from the active one, so the pair stays side by
			// side, e.g. "mods" and "mods.disabled".
			return StoreConfig.GetStoreDownloadLocation(Id)! + ".disabled";
		}

		protected Task<ActionResult> DeleteInstalledEntry(string id)
		{
			InstalledItem? item = FindInstalledItem(id);
			if (item == null)
				return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

			StringComparison cmp = OperatingSystem.IsWindows() ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
			HashSet<string> sharedFiles = GetSharedInstalledFiles(id);

			// Any failure returns early with the record still present, so a retry can finish the
			// remaining files; files already deleted stay deleted.
			foreach (string file in item.EntryInstalledFiles ?? new List<string>())
			{
				// Both slash kinds are mapped to the local separator and leading separators
				// trimmed, so "/foo.jar" is combined as a relative name instead of replacing the
				// base path.
				string relativeFile = file.Replace('/', Path.DirectorySeparatorChar)
					.Replace('\\', Path.DirectorySeparatorChar)
					.TrimStart(Path.DirectorySeparatorChar);

				// Files that another installed item also recorded are kept, so removing one plugin
				// does not break another that shares a jar or a library.
				if (sharedFiles.Contains(relativeFile))
					continue;

				// The base folder follows the item's Disabled flag, because SetEntryDisabled moves
				// every recorded file between the plugins folder and its ".disabled" twin;
				// deleting from the wrong one would leave the files behind.
				string basePath = Path.GetFullPath(Path.Combine(App.BaseDirectory, item.Disabled ? GetEffectiveDisabledPluginsDir() : GetEffectivePluginsDir()));
				string filePath = Path.GetFullPath(Path.Combine(basePath, relativeFile));

				// Recorded names come from the datastore and from zip entries, so a name with ".."
				// could resolve outside the base folder; the prefix check, with its trailing separator
				// so that a sibling such as "plugins2" fails too, refuses it and stops the whole delete
				// before the record is removed.
				if (!filePath.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, cmp))
					return Task.FromResult(ActionResult.FailureReason($"File {file} is not in the plugins directory."));

				if (File.Exists(filePath))
				{
					try
					{
						File.Delete(filePath);
					}
					catch (Exception e)
					{
						return Task.FromResult(ActionResult.FailureReason($"Failed to delete file {file}: {e.Message}"));
					}
				}
			}

			// The record is removed only after every unshared file is gone or was already missing.
			DeleteInstalledItemRecord(id);
			return Task.FromResult(ActionResult.Success);
		}

		/// <summary>
		/// Starts the install of an entry as a task that the host shows, running install in it.
		/// </summary>
		protected RunningTask RunInstallTask(IStoreEntry entry, Func<RunningTask, Task<ActionResult>> install)
		{
			// The task title says "Updating" when a version is already recorded as installed,
			// since install also serves as update.
			string title = entry.IsInstalled
				? "Updating " + entry.Name + "..."
				: "Installing " + entry.Name + "...";

			return RunningTasks.CreateTask(title).RunAsync(async (RunningTask task) =>
			{
				try
				{
					BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

					// Install the plugin
					ActionResult result = await install(task);
					if (!result.Status)
					{
						task.End(TaskState.Failed, "Failed to install " + entry.Name + ": " + result.Reason);
						return;
					}

					AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

					task.End(TaskState.Completed);
				}
				catch (Exception e)
				{
					task.End(TaskState.Failed, "Failed to install " + entry.Name + ": " + e.Message);
				}
			});
		}

		/// <summary>
		/// Downloads the entry's file and installs it into the store's folder: a .jar is moved in, a
		/// .zip extracted; then the install is recorded with the filters it was made with.
		/// </summary>
		protected async Task<ActionResult> InstallDownloadedEntry(IStoreEntry entry, string fname, string ext, RunningTask? task, Dictionary<string, string>? filters = null)
		{
			if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
				return ActionResult.FailureReason($"No download URL for entry {entry.Name}");

			// The temp name carries the id and a new GUID, so parallel installs of the same or
			// different entries never share a download path.
			string tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");
			if (!await Utilities.DownloadFileWithProgressAsync(entry.DownloadUrl, tempPath, task, headers: UserAgent))
				return ActionResult.FailureReason($"Failed to download {entry.Name}");

			// Marking the download Temporary on Windows lets the system keep it in memory; the
			// mark is cleared after the move so the installed jar is an ordinary file.
			if (OperatingSystem.IsWindows())
				File.SetAttributes(tempPath, FileAttributes.Temporary);

			List<string> InstalledFiles = new();

			if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
			{
				string pluginsPath = Path.Combine(App.BaseDirectory, GetEffectivePluginsDir());
				Directory.CreateDirectory(pluginsPath);

				try
				{
					List<string> extracted = new();
					// Zip contents go straight into the live plugins folder even when the entry is
					// disabled, and every extracted path is recorded so delete and disable can
					// find them later.
					await Utilities.ExtractZipArchiveAsync(tempPath, pluginsPath, convertToUnixDir: false, extractedFiles: extracted);
					InstalledFiles.AddRange(extracted);
				}
				catch (Exception e)
				{
					task?.End(TaskState.Failed, "Failed to extract " + entry.Name + ": " + e.Message);
					return ActionResult.FailureReason($"Failed to extract {entry.Name}: {e.Message}");
				}
			}
			else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
			{
				string basePath = Path.GetFullPath(Path.Combine(App.BaseDirectory, GetEffectivePluginsDir()));
				string installPath = Path.GetFullPath(Path.Combine(basePath, fname));
				StringComparison cmp = OperatingSystem.IsWindows() ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
				// The trailing separator is appended so a sibling folder such as "plugins2" does
				// not pass as being inside "plugins"; a download name of "../x.jar" fails here.
				if (!installPath.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, cmp))
				{
					task?.End(TaskState.Failed, "Failed to install " + entry.Name + ": file name is not in the plugins directory.");
					return ActionResult.FailureReason($"File {fname} is not in the plugins directory.");
				}
				try
				{
					Directory.CreateDirectory(basePath);
					// Overwrite is allowed so an update replaces the previous jar of the same name
					// in place.
					File.Move(tempPath, installPath, true);
					InstalledFiles.Add(fname);
					if (OperatingSystem.IsWindows())
						File.SetAttributes(installPath, FileAttributes.Normal);
				}
				catch (Exception e)
				{
					task?.End(TaskState.Failed, "Failed to install " + entry.Name + ": " + e.Message);
					return ActionResult.FailureReason($"Failed to install {entry.Name}: {e.Message}");
				}
			}
			else
			{
				task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
				return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
			}

			InstalledItem item = new()
			{
				EntryId = entry.Id,
				StoreName = Id,
				InstalledOn = DateTime.UtcNow,
				InstalledVersion = entry.Version,
				EntryInstalledFiles = InstalledFiles,
				Filters = filters
			};

			// A new record is added for every install, including updates, with the version taken
			// from the fetched entry.
			datastore.Add(item);
			// The temp file is deleted only on success; for a jar it was already moved, so this
			// only removes a zip download.
			File.Delete(tempPath);

			return ActionResult.Success;
		}

		protected Task SetInstalledEntryDisabled(string id, bool disabled)
		{
			InstalledItem? item = FindInstalledItem(id);
			if (item == null)
				return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

			if (item.Disabled == disabled)
				return Task.FromResult(ActionResult.Success);

			// The flag is set before any file is moved; the record is saved only after all moves
			// succeed.
			item.Disabled = disabled;

			string pluginsDir = Path.Combine(App.BaseDirectory, GetEffectivePluginsDir());
			string disabledDir = Path.Combine(App.BaseDirectory, GetEffectiveDisabledPluginsDir());
			if (disabled)
			{
				if (!Directory.Exists(disabledDir))
					Directory.CreateDirectory(disabledDir);

				// Missing files are skipped rather than treated as errors, so a partly removed
				// plugin can still be toggled.
				foreach (string file in item.EntryInstalledFiles ?? new List<string>())
				{
					string path = Path.Combine(pluginsDir, file);
					string destPath = Path.Combine(disabledDir, file);
					if (File.Exists(path))
					{
						// Files extracted from a zip may lie in subfolders that the other folder lacks.
						Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
						File.Move(path, destPath, true);
					}
				}
			}
			else
			{
				if (!Directory.Exists(pluginsDir))
					Directory.CreateDirectory(pluginsDir);

				foreach (string file in item.EntryInstalledFiles ?? new List<string>())
				{
					string path = Path.Combine(disabledDir, file);
					string destPath = Path.Combine(pluginsDir, file);
					if (File.Exists(path))
					{
						// Files extracted from a zip may lie in subfolders that the other folder lacks.
						Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
						File.Move(path, destPath, true);
					}
				}
			}

			datastore.Update(item);

			return Task.CompletedTask;
		}

		protected bool IsStoreSupported(SupportedStores store)
		{
			IStoreConfigProvider? config = StoreConfig;
			// Without a config provider the store is treated as supported.
			if (config is null)
				return true;
			return config.StoresSupported.HasFlag(store);
		}

		/// <summary>
		/// Gets the set of files that other entries from this store have installed.
		/// </summary>
		/// <param name="entryId">The entry whose files should be excluded.</param>
		/// <returns>A set of file paths (normalized for current OS) that other entries own.</returns>
		protected HashSet<string> GetSharedInstalledFiles(string entryId)
		{
			// Reads every record of every store, so files owned by other stores also count as
			// shared.
			return datastore.Get<InstalledItem>()
				.Where(i => !(i.EntryId == entryId && i.StoreName == Id))
				.SelectMany(i => i.EntryInstalledFiles ?? [])
				.Select(f => f.Replace('/', Path.DirectorySeparatorChar)
				              .Replace('\\', Path.DirectorySeparatorChar)
				              .TrimStart(Path.DirectorySeparatorChar))
				.ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
		}

		/// <summary>
		/// Deletes the <see cref="InstalledItem"/> record for the given entry and this store.
		/// </summary>
		protected void DeleteInstalledItemRecord(string entryId)
		{
			// Deletes every matching record, not just the first, so duplicates for one entry are
			// removed together.
			datastore.DeleteRange<InstalledItem>(i => i.EntryId == entryId && i.StoreName == Id);
		}
	}

}
