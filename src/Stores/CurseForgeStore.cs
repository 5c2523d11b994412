/*
 * Browses, installs, deletes and enables or disables game mods through the CurseForge REST API.
 * Every read goes through GetAsync, which sends the API key from the environment and turns any
 * non-success answer into null, so callers fall back to empty results rather than throwing.
 * Responses deserialize into the DTO classes, and each mod is wrapped in a CurseForgeEntry whose
 * install state PopulateInstallInfo then fills in. Install, delete and enable/disable hand off to
 * shared StoreBase helpers once the entry and its file are known.
 */
using System;
using System.Buffers.Text;
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin.Stores;

#region CurseForge API DTOs

// Used for single entry requests
internal sealed class CurseForgeDataResponse<T>
{
	[JsonProperty("data")]
	public T Data { get; set; }
}

/// <summary>
/// The search response: one page of items plus the offset and totals used to rebuild paging.
/// </summary>
internal sealed class CurseForgePagedResponse<T>
{
	[JsonProperty("data")]
	public List<T> Data { get; set; } = [];

	[JsonProperty("pagination")]
	public CurseForgePagination Pagination { get; set; } = new();
}

internal sealed class CurseForgePagination
{
	[JsonProperty("index")]
	public int Index { get; set; }

	[JsonProperty("pageSize")]
	public int PageSize { get; set; }

	[JsonProperty("resultCount")]
	public int ResultCount { get; set; }

	/// <summary>
	/// Read as a long and passed straight into PagedRecords as the total item count.
	/// </summary>
	[JsonProperty("totalCount")]
	public long TotalCount { get; set; }
}
#endregion

internal class CurseForgeStore : StoreBase
{
	/// <summary>
	/// Read once, when the type is first used. Request paths are appended to it directly, so it has
	/// to end with a slash.
	/// </summary>
	public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("CURSEFORGE_API_URL") ?? "https://api.curseforge.com/v1/";
	private const string ModsDir = "mods";
	protected override string DefaultDir => ModsDir;

	public CurseForgeStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
		: base(app, tasks, datastore) { }

	public override string Name => "CurseForge";
	public override string Description => "Mods for this game, from CurseForge.";
	public override string LogoUrl => "https://www.curseforge.com/favicon.ico";
	public override string BrandColor1 => "#F16436";
	public override string BrandColor2 => "#000";
	public override string BrandColor3 => "#fff";
	public override bool CanInstall => true;
	public override bool CanUninstall => true;
	public override bool CanUpdate => true;
	public override bool CanEnableDisable => true;

	/// <summary>
	/// Null when there is no store configuration or it gives no game id for this store;
	/// UnavailableReason then reports the store as unavailable.
	/// </summary>
	private string? GameId => StoreConfig?.GetStoreGameId(Id);

	// Read at each use, so unsetting it takes effect at once.
	private static string? ApiKey => Environment.GetEnvironmentVariable("CURSEFORGE_API_KEY");

	public override bool Unavailable => UnavailableReason != "";
	/// <summary>
	/// Checks run in order and the first failing one supplies the message: an app that supports the
	/// store but has no game id reports the game id problem even if the key is also missing. An
	/// empty string means available.
	/// </summary>
	public override string UnavailableReason =>
		!IsStoreSupported(SupportedStores.CurseForge) ? "This application does not support CurseForge."
		: string.IsNullOrWhiteSpace(GameId) ? "This application gives no CurseForge game id."
		: string.IsNullOrWhiteSpace(ApiKey) ? "CURSEFORGE_API_KEY is not set; the CurseForge API needs a key."
		: string.Empty;

	// Every API call carries the key; an error answer gives null.
	private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, ServerBaseURI + path);
		// TryAddWithoutValidation skips header-format checks; a network failure or cancellation in
		// SendAsync still throws to the caller.
		req.Headers.TryAddWithoutValidation("x-api-key", ApiKey);
		req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
		using HttpResponseMessage res = await HttpClient.SendAsync(req, ct);
		if (!res.IsSuccessStatusCode)
			return default;
		return JsonConvert.DeserializeObject<T>(await res.Content.ReadAsStringAsync(ct));
	}

	public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
	{
		// Json.NET fills id, name and iconUrl in by name, ignoring case.
		var res = await GetAsync<CurseForgeDataResponse<List<StoreCategoryVM>>>($"categories?gameId={GameId}", cancellationToken);
		// A failed call leaves only the two meta categories, which are always inserted at
		// positions 0 and 1 so they lead the list.
		List<StoreCategoryVM> list = res?.Data ?? [];
		list.Insert(0, new StoreCategoryVM { Name = "Popular Mods", Description = "Most downloaded mods", IconName = "trophy", Id = PopularMetaCategory });
		list.Insert(1, new StoreCategoryVM { Name = "Installed Mods", Description = "Mods on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory });
		return list;
	}

	public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
	{
		// Installed mods come from local state through the base class, not from the API.
		if (categoryId == InstalledMetaCategory)
			return await GetInstalledEntries(page, pageSize, cancellationToken);
		// Searches sort by popularity, so Popular searches the whole game.
		string filter = categoryId == PopularMetaCategory ? "" : "&categoryId=" + Uri.EscapeDataString(categoryId);
		return await SearchModsAsync(filter, page, pageSize, cancellationToken);
	}

	/// <summary>
	/// An empty or whitespace term returns an empty page without calling the API.
	/// </summary>
	public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		=> string.IsNullOrWhiteSpace(searchTerm) ? Task.FromResult(PagedRecords<IStoreEntry>.Empty)
			: SearchModsAsync("&searchFilter=" + Uri.EscapeDataString(searchTerm), page, pageSize, cancellationToken);

	/// <summary>
	/// Searches are sorted by popularity, and the API's pagination is converted back into a page
	/// number. With page 2 and pageSize 50 the request sends index=100, and 100 / 50 gives page 2
	/// again. Math.Max guards against a reported page size of 0.
	/// </summary>
	private async Task<PagedRecords<IStoreEntry>> SearchModsAsync(string filter, int page, int pageSize, CancellationToken ct)
	{
		// index is an item offset; sortField 2 is popularity.
		var res = await GetAsync<CurseForgePagedResponse<CurseForgeMod>>(
			$"mods/search?gameId={GameId}&index={page * pageSize}&pageSize={pageSize}&sortField=2&sortOrder=desc{filter}", ct);
		if (res is null)
			return PagedRecords<IStoreEntry>.Empty;

		var entries = res.Data.Select(m => new CurseForgeEntry(m)).ToList();
		// Marks each result that is already installed before it is returned.
		entries.ForEach(PopulateInstallInfo);
		CurseForgePagination p = res.Pagination;
		return new PagedRecords<IStoreEntry>(p.TotalCount, p.Index / Math.Max(p.PageSize, 1), p.PageSize, entries);
	}

	public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
	{
		// The id is escaped into the path; a failed call or a response without data gives null.
		var res = await GetAsync<CurseForgeDataResponse<CurseForgeMod>>("mods/" + Uri.EscapeDataString(id), cancellationToken);
		if (res?.Data is null)
			return null;
		CurseForgeEntry entry = new(res.Data);
		PopulateInstallInfo(entry);
		return entry;
	}

	public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
	{
		// Fetches the entry fresh from the API so the file it installs is the current one.
		if (await GetEntry(id, cancellationToken) is not CurseForgeEntry entry)
			return RunningTask.FailureReason($"No such entry with id {id}");
		return RunInstallTask(entry, task =>
		{
			// The API gives a null download URL when the author allows no third-party download.
			if (entry.File?.DownloadUrl is null)
				return Task.FromResult(ActionResult.FailureReason("its author allows no third-party download."));
			// The extension comes from the file name: "example-1.2.jar" gives ".jar".
			string fname = entry.File.FileName;
			return InstallDownloadedEntry(entry, fname, Path.GetExtension(fname), task);
		});
	}

	public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
		=> DeleteInstalledEntry(id);

	public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
		=> SetInstalledEntryDisabled(id, disabled);
}

internal sealed class CurseForgeEntry(CurseForgeMod mod) : IStoreEntry
{
	/// <summary>
	/// Prefers the latest file whose id equals the mod's main file id, then any first latest file.
	/// With no latest files it is null, and Version, DownloadUrl and SizeBytes become null.
	/// </summary>
	internal CurseForgeFile? File => mod.LatestFiles.Find(f => f.Id == mod.MainFileId) ?? mod.LatestFiles.FirstOrDefault();

	public string Id => mod.Id;
	public string? Slug => mod.Slug;
	public string Name => mod.Name;
	public string? Description => mod.Summary;
	public string? Version => File?.DisplayName;
	/// <summary>
	/// Only the first author is shown; a mod with no authors gives empty strings.
	/// </summary>
	public string AuthorName => mod.Authors.FirstOrDefault()?.Name ?? "";
	public string AuthorId => mod.Authors.FirstOrDefault()?.Id ?? "";
	/// <summary>
	/// Tags are the category names and Categories the category ids, so the ids match those returned
	/// by GetCategories.
	/// </summary>
	public string[]? Tags => mod.Categories.Select(c => c.Name).ToArray();
	public string[]? Categories => mod.Categories.Select(c => c.Id).ToArray();
	public string[]? Dependencies => null;
	public string[]? Provides => null;
	/// <summary>
	/// Clamps the long count to int: 3,000,000,000 downloads report as 2,147,483,647.
	/// </summary>
	public int DownloadCount => (int)Math.Min(mod.DownloadCount, int.MaxValue);
	public string? DownloadUrl => File?.DownloadUrl;
	/// <summary>
	/// Both links are looked up by key and are null when the key is absent.
	/// </summary>
	public string? SourceUrl => mod.Links.GetValueOrDefault("sourceUrl");
	public string? IconUrl => mod.Logo?.Url;
	public string? DiscussionUrl => mod.Links.GetValueOrDefault("websiteUrl");
	public string[]? ScreenshotUrls => mod.Screenshots.Select(s => s.Url).ToArray();
	public int? RatingStars => null;
	public int? RatingCount => null;
	public long? SizeBytes => File?.FileLength;
	public bool IsInstalled { get; set; }
	public string? InstalledVersion { get; set; }
	public DateTime? InstalledDate { get; set; }
	public bool Disabled { get; set; }
	public bool AutoUpdate { get; set; }
}

internal sealed class CurseForgeMod
{
	[JsonProperty("id")]
	public string Id { get; set; } = "";

	[JsonProperty("name")]
	public string Name { get; set; } = "";

	[JsonProperty("slug")]
	public string? Slug { get; set; }

	[JsonProperty("summary")]
	public string? Summary { get; set; }

	[JsonProperty("downloadCount")]
	public long DownloadCount { get; set; }

	[JsonProperty("links")]
	public Dictionary<string, string?> Links { get; set; } = [];

	[JsonProperty("logo")]
	public CurseForgeRef? Logo { get; set; }

	[JsonProperty("screenshots")]
	public List<CurseForgeRef> Screenshots { get; set; } = [];

	[JsonProperty("authors")]
	public List<CurseForgeRef> Authors { get; set; } = [];

	[JsonProperty("categories")]
	public List<CurseForgeRef> Categories { get; set; } = [];

	[JsonProperty("mainFileId")]
	public string MainFileId { get; set; } = "";

	[JsonProperty("latestFiles")]
	public List<CurseForgeFile> LatestFiles { get; set; } = [];
}

// A mod's author, category or image: each has an id and a url, the first two a name.
internal sealed class CurseForgeRef
{
	[JsonProperty("id")]
	public string Id { get; set; } = "";

	[JsonProperty("name")]
	public string Name { get; set; } = "";

	[JsonProperty("url")]
	public string Url { get; set; } = "";
}

internal sealed class CurseForgeFile
{
	[JsonProperty("id")]
	public string Id { get; set; } = "";

	[JsonProperty("displayName")]
	public string? DisplayName { get; set; }

	[JsonProperty("fileName")]
	public string FileName { get; set; } = "";

	[JsonProperty("fileLength")]
	public long FileLength { get; set; }

	[JsonProperty("downloadUrl")]
	public string? DownloadUrl { get; set; }
}
