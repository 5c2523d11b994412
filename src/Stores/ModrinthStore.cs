/*
 * Lists, searches, installs and removes server plugins through the Modrinth web API, whose base
 * address the MODRINTH_API_URL variable may replace. Browsing a category other than Installed, and
 * text search, both end in SearchProjects, which turns the category, the sort order and the
 * GameVersion and ServerType selections into search facets. SetNewestVersion then asks each hit's
 * version list for the newest matching version. That lookup fills each ModrinthEntry's Version and
 * File, which supply its download URL, size and the file name used when installing. Installed
 * listing, install, delete and disable go to the StoreBase helpers. Every API call goes through
 * Get, whose null on failure callers turn into empty results or null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModuleShared;

namespace StorePlugin.Stores
{
	internal class ModrinthStore : StoreBase
	{
		/// <summary>
		/// The address needs its trailing slash, because every path is appended to it directly, as
		/// in ServerBaseURI + "tag/category".
		/// </summary>
		public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("MODRINTH_API_URL") ?? "https://api.modrinth.com/v2/";
		private const string PluginsDir = "plugins";
		protected override string DefaultDir => PluginsDir;
		private const string GameVersionKey = "GameVersion";
		private const string ServerTypeKey = "ServerType";

		// Modrinth asks every client to name itself and may block generic agents.
		public ModrinthStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
			: base(app, tasks, datastore) => HttpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);

		public override string Name => "Modrinth";
		public override string Description => "For Bukkit/Spigot/Paper/similar plugins published on Modrinth.";
		public override string LogoUrl => "https://modrinth.com/favicon.ico";
		public override bool CanInstall => true;
		public override bool CanUninstall => true;
		public override bool CanUpdate => true;
		public override bool CanEnableDisable => true;

		/// <summary>
		/// Both properties ask IsStoreSupported, so the reason is empty exactly when the store is
		/// available.
		/// </summary>
		public override bool Unavailable => !IsStoreSupported(SupportedStores.Modrinth);
		public override string UnavailableReason => IsStoreSupported(SupportedStores.Modrinth) ? string.Empty : "Modrinth support is not enabled for this application.";

		public override string BrandColor1 => "#1BD96A";
		public override string BrandColor2 => "#16181C";
		public override string BrandColor3 => "#fff";

		public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// A failed call returns no categories at all, not even the Popular and Installed ones
			// added below.
			JToken? categories = await Get("tag/category");
			if (categories is null)
				return Array.Empty<IStoreCategory>();

			// Plugins have no categories of their own; they are tagged with the mod ones.
			List<StoreCategoryVM> list = categories.Where(c => (string)c["project_type"] == "mod")
				.Select(c => new StoreCategoryVM { Id = (string)c["name"], Name = (string)c["name"], IconSvg = (string)c["icon"] }).ToList();
			// The two meta categories go first, Popular at 0 and Installed at 1, ahead of the mod
			// categories in the API's order; each of those uses its tag name as both Id and Name,
			// so the Id fits straight into a categories facet.
			list.Insert(0, new StoreCategoryVM { Name = "Popular Plugins", Description = "Frequently downloaded plugins", IconName = "trophy", Id = PopularMetaCategory });
			list.Insert(1, new StoreCategoryVM { Name = "Installed Plugins", Description = "Plugins installed on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory });
			return list;
		}

		public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);

		/// <summary>
		/// Filters reach the search only from here; GetEntriesForCategory passes null, which
		/// Selected treats as no selection.
		/// </summary>
		public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string> filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Installed entries are checked against the filters each was installed with.
			if (categoryId == InstalledMetaCategory)
				return GetInstalledEntries(page, pageSize, cancellationToken);

			// Popular drops the category facet and sorts by downloads; any other id becomes a
			// category facet sorted by relevance.
			bool popular = categoryId == PopularMetaCategory;
			return SearchProjects("", popular ? null : categoryId, popular ? "downloads" : "relevance", filters, page, pageSize);
		}

		public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);

		public override Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string> filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// A blank term returns an empty page without calling the API.
			if (string.IsNullOrWhiteSpace(searchTerm))
				return Task.FromResult(PagedRecords<IStoreEntry>.Empty);
			return SearchProjects(searchTerm, null, "relevance", filters, page, pageSize);
		}

		/// <summary>
		/// Page and pageSize become offset and limit, and the filters become facets beside the
		/// fixed plugin-type one.
		/// </summary>
		private async Task<PagedRecords<IStoreEntry>> SearchProjects(string query, string? category, string index, Dictionary<string, string>? filters, int page, int pageSize)
		{
			// Inner arrays are ORed, the outer one ANDed; search matches loaders among categories.
			string? gameVersion = Selected(filters, GameVersionKey), serverType = Selected(filters, ServerTypeKey);
			// Category economy with GameVersion 1.20.1 gives
			// [["project_type:plugin"],["categories:economy"],["versions:1.20.1"]].
			List<string[]> facets = [["project_type:plugin"]];
			if (category != null)
				facets.Add(["categories:" + category]);
			if (gameVersion != null)
				facets.Add(["versions:" + gameVersion]);
			if (serverType != null)
				facets.Add(["categories:" + serverType]);

			// Page 2 with pageSize 50 asks for offset=100&limit=50.
			JToken? result = await Get($"search?query={Uri.EscapeDataString(query)}&facets={Escaped(facets)}&index={index}&offset={page * pageSize}&limit={pageSize}");
			if (result is null)
				return PagedRecords<IStoreEntry>.Empty;

			// The version fields of a hit are not used.
			List<ModrinthEntry> entries = result["hits"].Select(h => new ModrinthEntry(h)).ToList();
			// A hit's latest_version is a game version, so each entry looks up its newest version
			// that matches the selection, if any.
			await Task.WhenAll(entries.Select(e => SetNewestVersion(e, filters)));
			// Install state is added after every version lookup has finished; a page of 50 hits
			// makes 50 version calls besides the search.
			entries.ForEach(PopulateInstallInfo);

			// TotalCount is total_hits for the whole query, not the number of entries on this
			// page.
			return new PagedRecords<IStoreEntry>((long)result["total_hits"], page, pageSize, entries);
		}

		public override Task<IStoreEntry> GetEntry(string id, CancellationToken cancellationToken = default)
			=> GetEntryWithFilters(id, null, cancellationToken);

		protected override async Task<IStoreEntry> GetEntryWithFilters(string id, Dictionary<string, string> filters, CancellationToken cancellationToken = default)
		{
			// A failed project call yields null, which InstallEntryWithFilters reports as a
			// failure task.
			JToken? project = await Get("project/" + id);
			if (project is null)
				return null;

			ModrinthEntry entry = new(project);
			// The same version lookup as for search hits, with the caller's filters or none.
			await SetNewestVersion(entry, filters);
			PopulateInstallInfo(entry);
			return entry;
		}

		/// <summary>Sets Version and File from the newest version matching the selections, or to null.</summary>
		private async Task SetNewestVersion(ModrinthEntry entry, Dictionary<string, string>? filters)
		{
			// Each parameter is a JSON array of accepted values; an absent one accepts all.
			string query = "";
			// ServerType paper and GameVersion 1.20.1 give
			// ?&loaders=%5B%22paper%22%5D&game_versions=%5B%221.20.1%22%5D; with neither set the
			// query stays empty.
			if (Selected(filters, ServerTypeKey) is string serverType)
				query += "&loaders=" + Escaped(new[] { serverType });
			if (Selected(filters, GameVersionKey) is string gameVersion)
				query += "&game_versions=" + Escaped(new[] { gameVersion });
			// The first element of the returned list is taken as the newest; an empty list or a
			// failed call leaves newest null.
			JToken? newest = (await Get($"project/{entry.Id}/version?{query}"))?.FirstOrDefault();

			// With newest null, Version and File both become null, and so do DownloadUrl and
			// SizeBytes.
			entry.Version = (string)newest?["version_number"];
			// The primary file, or the first when none is marked primary.
			entry.File = newest?["files"].OrderByDescending(f => (bool)f["primary"]).FirstOrDefault();
		}

		public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
			=> InstallEntryWithFilters(id, null, cancellationToken);

		public override async Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string> filters, CancellationToken cancellationToken = default)
		{
			// The pattern also fails on null, so a failed lookup becomes a failure task rather
			// than an exception.
			if (await GetEntryWithFilters(id, filters, cancellationToken) is not ModrinthEntry entry)
				return RunningTask.FailureReason($"No such entry with id {id}");

			// Without a matching file there is no URL, and the shared install fails saying so.
			string fname = (string)entry.File?["filename"] ?? "";
			// The extension comes from the file name, and the same filters that chose the version
			// go on to the shared install.
			return RunInstallTask(entry, task => InstallDownloadedEntry(entry, fname, Path.GetExtension(fname), task, filters));
		}

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
			=> DeleteInstalledEntry(id);

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
			=> SetInstalledEntryDisabled(id, disabled);

		/// <summary>
		/// These two keys are the only ones GetAvailableFilterValues answers and SearchProjects and
		/// SetNewestVersion read.
		/// </summary>
		public override IEnumerable<string> GetSupportedFilterKeys() => [GameVersionKey, ServerTypeKey];

		/// <summary>
		/// Any other key, or a failed tag call, gives an empty list.
		/// </summary>
		public override async Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey) => filterKey switch
		{
			// Snapshots and pre-releases are left out; server types are the loaders that take plugins.
			GameVersionKey => (await Get("tag/game_version"))?.Where(v => (string)v["version_type"] == "release").Select(v => (string)v["version"]) ?? [],
			ServerTypeKey => (await Get("tag/loader"))?.Where(l => l["supported_project_types"].Values<string>().Contains("plugin")).Select(l => (string)l["name"]) ?? [],
			_ => []
		};

		/// <summary>A selection left empty counts as none.</summary>
		private static string? Selected(Dictionary<string, string>? filters, string key)
			=> filters?.GetValueOrDefault(key) is { Length: > 0 } value ? value : null;

		/// <summary>
		/// Serializes to JSON, then percent-escapes it for a query string, so ["paper"] becomes
		/// %5B%22paper%22%5D.
		/// </summary>
		private static string Escaped(object value) => Uri.EscapeDataString(JsonConvert.SerializeObject(value));

		/// <summary>The parsed answer to an API call, or null when it did not succeed.</summary>
		private async Task<JToken?> Get(string path)
		{
			HttpResponseMessage res = await HttpClient.GetAsync(ServerBaseURI + path);
			// Any non-success status becomes null without reading the body.
			return res.IsSuccessStatusCode ? JToken.Parse(await res.Content.ReadAsStringAsync()) : null;
		}
	}

	/// <summary>Reads through a project, or a search hit, which names the id project_id.</summary>
	internal class ModrinthEntry(JToken p) : IStoreEntry
	{
		public string Id => (string)(p["id"] ?? p["project_id"]);
		public string? Slug => (string)p["slug"];
		public string Name => (string)p["title"];
		public string? Description => (string)p["description"];
		/// <summary>Set by a version lookup.</summary>
		public string? Version { get; set; }
		/// <summary>
		/// Empty when the token has no author field; AuthorId is always empty.
		/// </summary>
		public string AuthorName => (string)p["author"] ?? "";
		public string AuthorId => "";
		public string[]? Tags => null;
		/// <summary>
		/// Null when the token has no categories array.
		/// </summary>
		public string[]? Categories => p["categories"]?.ToObject<string[]>();
		public string[]? Dependencies => null;
		public string[]? Provides => null;
		public int DownloadCount => (int)p["downloads"];
		/// <summary>
		/// Taken from the chosen file, so it stays null until SetNewestVersion finds a matching
		/// version.
		/// </summary>
		public string? DownloadUrl => (string)File?["url"];
		public string? SourceUrl => (string)p["source_url"];
		public string? IconUrl => (string)p["icon_url"];
		public string? DiscussionUrl => (string)p["issues_url"];
		/// <summary>
		/// Null without a gallery, otherwise one URL per gallery image.
		/// </summary>
		public string[]? ScreenshotUrls => p["gallery"]?.Select(g => (string)g["url"]).ToArray();
		public int? RatingStars => null;
		public int? RatingCount => null;
		public long? SizeBytes => (long?)File?["size"];
		public bool IsInstalled { get; set; }
		public string? InstalledVersion { get; set; }
		public DateTime? InstalledDate { get; set; }
		public bool Disabled { get; set; }
		public bool AutoUpdate { get; set; }
		/// <summary>
		/// Set only by SetNewestVersion; DownloadUrl, SizeBytes and InstallEntryWithFilters read
		/// it.
		/// </summary>
		internal JToken? File { get; set; }
	}
}
