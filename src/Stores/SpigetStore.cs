using Newtonsoft.Json;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace StorePlugin.Stores
{
	internal class SpigetStore : StoreBase
	{
		public static readonly string ServerBaseURI = "https://api.spiget.org/v2/";
		public static readonly string ResourceBaseURI = "https://spigotmc.org/";
		private const string PopularMetaCategory = "__POPULAR__";
		private const string InstalledMetaCategory = "__INSTALLED__";
		private const string PluginsDir = "plugins";
		private const string DisabledPluginsDir = "plugins.disabled";

		private readonly InMemoryCache<string, SpigetEntry> EntryCache = new(TimeSpan.FromMinutes(15));

		private readonly Dictionary<string, string> CategoryIconHints = new()
		{
			{ "Bungee - Spigot", "lan" },
			{ "Bungee - Proxy", "lan" },
			{ "Spigot", "faucet" },
			{ "Transportation", "commute" },
			{ "Chat", "chat" },
			{ "Tools and Utilities", "construction" },
			{ "Misc", "apps" },
			{ "Libraries / APIs", "data_object" },
		};

		public SpigetStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
			: base(app, tasks, datastore) { }

		public override string Name => "SpiGet";
		public override string Description => "For Bukkit/Spigot/Paper/similar plugins. Powered by the SpiGet API which scrapes the Spigot forums for plugins.";
		public override string LogoUrl => "https://spiget.org/img/logo-text-x256.png";
		public override bool CanInstall => true;
		public override bool CanUninstall => true;
		public override bool CanUpdate => true;
		public override bool CanEnableDisable => true;

		private IStoreConfigProvider? StoreConfig => App as IStoreConfigProvider;

		private string GetEffectivePluginsDir()
		{
			// An empty or whitespace configured location falls back to the default "plugins"
			// folder under the application base directory.
			if (string.IsNullOrWhiteSpace(StoreConfig?.GetStoreDownloadLocation(Id)))
				return PluginsDir;
			return StoreConfig.GetStoreDownloadLocation(Id)!;
		}

		private string GetEffectiveDisabledPluginsDir()
		{
			if (string.IsNullOrWhiteSpace(StoreConfig?.GetStoreDownloadLocation(Id)))
				return DisabledPluginsDir;
			// The disabled folder is always derived from the active one, so the pair stays side by
			// side, e.g. "mods" and "mods.disabled".
			return StoreConfig.GetStoreDownloadLocation(Id)! + ".disabled";
		}

		public override bool Unavailable => !IsStoreSupported();
		public override string UnavailableReason => IsStoreSupported() ? string.Empty : "SpiGet support is not enabled for this application.";

		public override string BrandColor1 => "#FEA501";
		public override string BrandColor2 => "#000";
		public override string BrandColor3 => "#fff";

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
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
				// could resolve outside the base folder; the prefix check refuses it and stops the
				// whole delete before the record is removed.
				if (!filePath.StartsWith(basePath, cmp))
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

		public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			HttpResponseMessage res = await HttpClient.GetAsync(ServerBaseURI + "categories");
			if (!res.IsSuccessStatusCode)
				return Array.Empty<IStoreCategory>();

			IEnumerable<SpigetCategory>? categories = JsonConvert.DeserializeObject<IEnumerable<SpigetCategory>>(await res.Content.ReadAsStringAsync());
			if (categories is null)
				return Array.Empty<IStoreCategory>();

			// Icons are filled in only where the API gave none and a hint exists for that exact
			// name.
			foreach (SpigetCategory c in categories.Where(c => string.IsNullOrWhiteSpace(c.IconName)))
			{
				if (CategoryIconHints.TryGetValue(c.Name, out string? hint))
					c.IconName = hint!;
			}

			List<StoreCategoryVM> list = categories.Select(StoreCategoryVM.CreateFrom).ToList();
			// The two meta categories are placed first so they appear ahead of the categories
			// returned by the API.
			list.Insert(0, new StoreCategoryVM { Name = "Popular Plugins", Description = "Frequently downloaded plugins", IconName = "trophy", Id = PopularMetaCategory });
			list.Insert(1, new StoreCategoryVM { Name = "Installed Plugins", Description = "Plugins installed on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory });

			return list;
		}

		public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Installed plugins come from local records, so the page argument is not forwarded and
			// the first page is always returned.
			if (categoryId == InstalledMetaCategory)
				return await GetInstalledEntries(0, pageSize, cancellationToken);

			// The popular view sorts all resources by downloads in descending order via the "-"
			// prefix.
			string baseUri = categoryId == PopularMetaCategory
				? $"{ServerBaseURI}resources?page={page}&size={pageSize}&sort=-downloads"
				: $"{ServerBaseURI}categories/{categoryId}/resources?page={page}&size={pageSize}";
			HttpResponseMessage res = await HttpClient.GetAsync(baseUri);
			if (!res.IsSuccessStatusCode)
				return PagedRecords<IStoreEntry>.Empty;

			// The API reports paging in response headers; a missing header value counts as zero,
			// and a non-numeric value throws.
			int total = int.Parse(res.Headers.GetValues("X-Total").FirstOrDefault() ?? "0");
			int size = int.Parse(res.Headers.GetValues("X-Page-Size").FirstOrDefault() ?? "0");
			int index = int.Parse(res.Headers.GetValues("X-Page-Index").FirstOrDefault() ?? "0");
			IEnumerable<SpigetResource>? spigetResources = JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(await res.Content.ReadAsStringAsync());

			if (spigetResources is null)
				return PagedRecords<IStoreEntry>.Empty;

			List<SpigetEntry> entries = spigetResources.Select(SpigetEntry.From).ToList();
			entries.ForEach(PopulateInstallInfo);

			return new PagedRecords<IStoreEntry>(total, index, size, entries);
		}

		public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
		{
			// Cached entries are reused for up to fifteen minutes, but install state is refreshed
			// on every hit because it can change locally at any time.
			if (EntryCache.TryGetValue(id, out SpigetEntry? entry))
			{
				PopulateInstallInfo(entry);
				return entry;
			}

			string uri = ServerBaseURI + "resources/" + id;
			HttpResponseMessage res = await HttpClient.GetAsync(uri);
			if (!res.IsSuccessStatusCode)
				return null;
			SpigetResource? spigetResource = JsonConvert.DeserializeObject<SpigetResource>(await res.Content.ReadAsStringAsync());
			if (spigetResource is null)
				return null;

			SpigetEntry result = new(spigetResource);
			PopulateInstallInfo(result);
			return result;
		}

		public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
		{
			IStoreEntry? entryBase = await GetEntry(id);
			if (entryBase is not SpigetEntry entry)
				return RunningTask.FailureReason($"No such entry with id {id}");

			// The task title says "Updating" when a version is already recorded as installed,
			// since install also serves as update.
			string title = entry.IsInstalled
				? "Updating " + entry.Name + "..."
				: "Installing " + entry.Name + "...";

			RunningTask task = RunningTasks.CreateTask(title);
			return task.RunAsync(async (RunningTask task) =>
			{
				try
				{
					BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

					// Install the plugin
					ActionResult result = await InstallPlugin(entry, task);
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

		private async Task<ActionResult> InstallPlugin(SpigetEntry entry, RunningTask? task)
		{
			if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
				return ActionResult.FailureReason($"No download URL for entry {entry.Name}");

			string fname = Path.GetFileName(entry.DownloadUrl);
			// For "external" files the API gives no type, so the extension comes from the URL;
			// otherwise the type field is used as the extension. When the URL name does not end in
			// it, a name built from the entry name and id is used, e.g. "MyPlugin.1234.jar".
			string ext = entry.res.File.Type == "external" ? Path.GetExtension(fname) : entry.res.File.Type;
			if (Path.GetExtension(fname) != ext)
				fname = entry.Name + "." + entry.Id + ext;

			// The temp name carries the id and a new GUID, so parallel installs of the same or
			// different entries never share a download path.
			string tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");
			if (!await Utilities.DownloadFileWithProgressAsync(entry.DownloadUrl, tempPath, task, headers: UserAgent))
				return ActionResult.FailureReason($"Failed to download {entry.Name}");

			BeforeInstallEntry?.Invoke(entry, new EventArgs<IStoreEntry>(entry));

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
				string tempFileName = Path.GetFullPath(Path.Combine(basePath, fname));
				StringComparison cmp = OperatingSystem.IsWindows() ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
				// The trailing separator is appended so a sibling folder such as "plugins2" does
				// not pass as being inside "plugins"; a download name of "../x.jar" fails here.
				if (!tempFileName.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, cmp))
				{
					task?.End(TaskState.Failed, "Failed to install " + entry.Name + ": file name is not in the plugins directory.");
					return ActionResult.FailureReason($"File {fname} is not in the plugins directory.");
				}
				try
				{
					Directory.CreateDirectory(basePath);
					// Overwrite is allowed so an update replaces the previous jar of the same name
					// in place.
					File.Move(tempPath, tempFileName, true);
					InstalledFiles.Add(fname);
					if (OperatingSystem.IsWindows())
						File.SetAttributes(tempFileName, FileAttributes.Normal);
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
				StoreName = "SpigetStore",
				InstalledOn = DateTime.UtcNow,
				InstalledVersion = entry.Version,
				EntryInstalledFiles = InstalledFiles
			};

			// A new record is added for every install, including updates, with the version taken
			// from the fetched entry.
			datastore.Add(item);
			// The temp file is deleted only on success; for a jar it was already moved, so this
			// only removes a zip download.
			File.Delete(tempPath);

			AfterInstallEntry?.Invoke(entry, new EventArgs<IStoreEntry>(entry));

			return ActionResult.Success;
		}

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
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
						File.Move(path, destPath, true);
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
						File.Move(path, destPath, true);
				}
			}

			datastore.Update(item);

			return Task.CompletedTask;
		}

		public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(searchTerm))
				return PagedRecords<IStoreEntry>.Empty;

			// The term is escaped because it becomes a path segment, so a slash or "?" in it
			// cannot change the route.
			string baseUri = $"{ServerBaseURI}search/resources/{Uri.EscapeDataString(searchTerm)}?page={page}&size={pageSize}";
			HttpResponseMessage res = await HttpClient.GetAsync(baseUri);
			if (!res.IsSuccessStatusCode)
				return PagedRecords<IStoreEntry>.Empty;
			int total = int.Parse(res.Headers.GetValues("X-Total").FirstOrDefault() ?? "0");
			int size = int.Parse(res.Headers.GetValues("X-Page-Size").FirstOrDefault() ?? "0");
			int index = int.Parse(res.Headers.GetValues("X-Page-Index").FirstOrDefault() ?? "0");
			IEnumerable<SpigetResource>? spigetResources = JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(await res.Content.ReadAsStringAsync());
			if (spigetResources is null)
				return PagedRecords<IStoreEntry>.Empty;
			List<SpigetEntry> entries = spigetResources.Select(SpigetEntry.From).ToList();
			entries.ForEach(PopulateInstallInfo);

			return new PagedRecords<IStoreEntry>(total, index, size, entries);
		}

		private bool IsStoreSupported()
		{
			IStoreConfigProvider? config = StoreConfig;
			// Without a config provider the store is treated as supported.
			if (config is null)
				return true;
			return config.StoresSupported.HasFlag(SupportedStores.Spiget);
		}

		public override void ClearCache()
		{
			EntryCache.Clear();
		}
	}

	class SteamWorkshopTag
	{
		[JsonProperty("tag")]
		public string Tag { get; set; } = "";
		[JsonProperty("display_name")]
		public string DisplayName { get; set; } = "";
	}

	class SteamWorkshopVoteData
	{
		[JsonProperty("score")]
		public double Score { get; set; }
		[JsonProperty("votes_up")]
		public long VotesUp { get; set; }
		[JsonProperty("votes_down")]
		public long VotesDown { get; set; }
	}
}
