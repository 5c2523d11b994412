/*
 * Lists, searches and installs Paper plugins from the Hangar web API, whose base address
 * HANGAR_API_URL may replace. Categories come from a fixed list. Browsing and search both go
 * through ListProjects, which requests one page of PAPER projects and turns each into a
 * HangarEntry with ToEntry. ToEntry makes a second call per project for its newest PAPER version,
 * whose PAPER download supplies the entry's URL, size and file name. GetJson reads each response
 * into the records at the end and returns null on any failed call, so callers fall back to empty
 * pages or null.
 */
using Newtonsoft.Json;
using ModuleShared;

namespace StorePlugin.Stores
{
	internal class PaperHangarStore : StoreBase
	{
		public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("HANGAR_API_URL") ?? "https://hangar.papermc.io/api/v1/";
		private const string PluginsDir = "plugins";
		protected override string DefaultDir => PluginsDir;

		/// <summary>The API has no call listing Hangar's fixed categories.</summary>
		private static readonly (string Id, string Name)[] HangarCategories =
		[
			("admin_tools", "Admin Tools"),
			("chat", "Chat"),
			("dev_tools", "Developer Tools"),
			("economy", "Economy"),
			("gameplay", "Gameplay"),
			("games", "Games"),
			("protection", "Protection"),
			("role_playing", "Role Playing"),
			("world_management", "World Management"),
			("misc", "Miscellaneous"),
		];

		public PaperHangarStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
			: base(app, tasks, datastore) { }

		public override string Name => "Hangar";
		public override string Description => "For Paper server plugins, from PaperMC's Hangar.";
		public override string LogoUrl => "https://hangar.papermc.io/favicon.ico";
		public override bool CanInstall => true;
		public override bool CanUninstall => true;
		public override bool CanUpdate => true;
		public override bool CanEnableDisable => true;

		public override bool Unavailable => !IsStoreSupported(SupportedStores.Hangar);
		public override string UnavailableReason => Unavailable ? "Hangar support is not enabled for this application." : string.Empty;

		public override string BrandColor1 => "#004EE9";
		public override string BrandColor2 => "#000";
		public override string BrandColor3 => "#fff";

		/// <summary>
		/// Paging arguments are ignored: the list is always Popular, Installed, then the ten Hangar
		/// categories, twelve in all.
		/// </summary>
		public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> Task.FromResult<IEnumerable<IStoreCategory>>(
			[
				new StoreCategoryVM { Name = "Popular Plugins", Description = "Frequently downloaded plugins", IconName = "trophy", Id = PopularMetaCategory },
				new StoreCategoryVM { Name = "Installed Plugins", Description = "Plugins installed on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory },
				.. HangarCategories.Select(c => new StoreCategoryVM { Id = c.Id, Name = c.Name }),
			]);

		public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			if (categoryId == InstalledMetaCategory)
				return await GetInstalledEntries(page, pageSize, cancellationToken);
			// Popular sorts with sort=-downloads; any other id, such as world_management, becomes
			// category=world_management, escaped.
			string query = categoryId == PopularMetaCategory ? "sort=-downloads" : "category=" + Uri.EscapeDataString(categoryId);
			return await ListProjects(query, page, pageSize, cancellationToken);
		}

		/// <summary>
		/// A blank term returns an empty page without a call.
		/// </summary>
		public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> string.IsNullOrWhiteSpace(searchTerm) ? PagedRecords<IStoreEntry>.Empty
				: await ListProjects("q=" + Uri.EscapeDataString(searchTerm), page, pageSize, cancellationToken);

		/// <summary>
		/// The project is looked up by its slug, which is the entry's Id; a failed call gives null.
		/// </summary>
		public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
			=> await GetJson<HangarProject>("projects/" + Uri.EscapeDataString(id), cancellationToken) is { } p ? await ToEntry(p, cancellationToken) : null;

		public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
		{
			// Null, or any other entry type, ends in a failure task, not an exception.
			if (await GetEntry(id, cancellationToken) is not HangarEntry entry)
				return RunningTask.FailureReason($"No such entry with id {id}");
			// Without a PAPER download, InstallDownloadedEntry fails for want of a URL.
			return RunInstallTask(entry, task => InstallDownloadedEntry(entry, entry.FileName, Path.GetExtension(entry.FileName), task));
		}

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
			=> DeleteInstalledEntry(id);

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
			=> SetInstalledEntryDisabled(id, disabled);

		/// <summary>One page of PAPER projects; the total is the pagination count.</summary>
		private async Task<PagedRecords<IStoreEntry>> ListProjects(string query, int page, int pageSize, CancellationToken ct)
			=> await GetJson<HangarPage<HangarProject>>($"projects?limit={pageSize}&offset={page * pageSize}&platform=PAPER&{query}", ct) is { } res
				? new PagedRecords<IStoreEntry>(res.Pagination.Count, page, pageSize, await Task.WhenAll(res.Result.Select(p => ToEntry(p, ct))))
				: PagedRecords<IStoreEntry>.Empty;

		/// <summary>Adds the newest PAPER version, which projects do not carry, and the install state.</summary>
		private async Task<IStoreEntry> ToEntry(HangarProject project, CancellationToken ct)
		{
			// limit=1 at offset 0 fetches only the first listed PAPER version, taken as the
			// newest; this adds one call per project, so a page of 50 makes 51 calls.
			string versions = $"projects/{Uri.EscapeDataString(project.Namespace.Slug)}/versions?limit=1&offset=0&platform=PAPER";
			// A failed or empty versions call leaves latest null, so Version, DownloadUrl,
			// SizeBytes and FileName are null.
			HangarEntry entry = new(project, (await GetJson<HangarPage<HangarVersion>>(versions, ct))?.Result.FirstOrDefault());
			PopulateInstallInfo(entry);
			return entry;
		}

		/// <summary>Null when the call fails.</summary>
		private async Task<T?> GetJson<T>(string path, CancellationToken ct) where T : class
		{
			// The cancellation token reaches both the request and the reading of the body.
			HttpResponseMessage res = await HttpClient.GetAsync(ServerBaseURI + path, ct);
			return res.IsSuccessStatusCode ? JsonConvert.DeserializeObject<T>(await res.Content.ReadAsStringAsync(ct)) : null;
		}
	}

	/// <summary>A project with its newest PAPER version, if it has one.</summary>
	internal class HangarEntry(HangarProject project, HangarVersion? latest) : IStoreEntry
	{
		/// <summary>
		/// Downloads are keyed by platform name; only the PAPER key is read, so files for other
		/// platforms are never offered.
		/// </summary>
		private HangarDownload? Download => latest?.Downloads.GetValueOrDefault("PAPER");
		/// <summary>Hangar's name for the file; an external download is named after its URL.</summary>
		internal string? FileName => Download?.FileInfo?.Name ?? Path.GetFileName(DownloadUrl);

		/// <summary>
		/// The slug serves as both Id and Slug, so GetEntry and InstallEntry take the slug.
		/// </summary>
		public string Id => project.Namespace.Slug;
		public string? Slug => Id;
		public string Name => project.Name;
		public string? Description => project.Description;
		public string? Version => latest?.Name;
		public string AuthorName => project.Namespace.Owner;
		/// <summary>
		/// No separate author id is read; the owner name fills both.
		/// </summary>
		public string AuthorId => AuthorName;
		/// <summary>
		/// Tags, Dependencies, Provides, SourceUrl, DiscussionUrl, ScreenshotUrls and RatingStars
		/// have no setter or initializer, so they are always null.
		/// </summary>
		public string[]? Tags { get; }
		/// <summary>
		/// Always a one-element array holding the project's single category.
		/// </summary>
		public string[]? Categories => [project.Category];
		public string[]? Dependencies { get; }
		public string[]? Provides { get; }
		public int DownloadCount => project.Stats.Downloads;
		/// <summary>
		/// The Hangar download URL wins; the external URL is used only when that one is null.
		/// </summary>
		public string? DownloadUrl => Download?.DownloadUrl ?? Download?.ExternalUrl;
		public string? SourceUrl { get; }
		public string? IconUrl => project.AvatarUrl;
		public string? DiscussionUrl { get; }
		public string[]? ScreenshotUrls { get; }
		public int? RatingStars { get; }
		/// <summary>
		/// The star count fills RatingCount; no star rating is given.
		/// </summary>
		public int? RatingCount => project.Stats.Stars;
		/// <summary>
		/// Null when no file info came back.
		/// </summary>
		public long? SizeBytes => Download?.FileInfo?.SizeBytes;
		public bool IsInstalled { get; set; }
		public string? InstalledVersion { get; set; }
		public DateTime? InstalledDate { get; set; }
		public bool Disabled { get; set; }
		public bool AutoUpdate { get; set; }
	}

	// Only the JSON fields read; Newtonsoft matches the names ignoring case.
	internal record HangarPage<T>(HangarPagination Pagination, List<T> Result);
	/// <summary>
	/// Count is the total across all pages and becomes TotalCount.
	/// </summary>
	internal record HangarPagination(long Count);
	internal record HangarProject(string Name, HangarNamespace Namespace, HangarStats Stats, string Category, string Description, string AvatarUrl);
	internal record HangarNamespace(string Owner, string Slug);
	internal record HangarStats(int Downloads, int Stars);
	/// <summary>
	/// The key of Downloads is the platform name, as in PAPER.
	/// </summary>
	internal record HangarVersion(string Name, Dictionary<string, HangarDownload> Downloads);
	internal record HangarDownload(HangarFileInfo? FileInfo, string? DownloadUrl, string? ExternalUrl);
	internal record HangarFileInfo(string Name, long SizeBytes);
}
