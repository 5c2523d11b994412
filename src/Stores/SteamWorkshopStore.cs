/*
 * Lists, searches and installs Steam Workshop items for the game whose app id StoreConfig gives
 * for this store. It uses the IPublishedFileService Web API at the address STEAM_API_URL may
 * replace. Every request passes through Call, which adds the STEAM_WEB_API_KEY key and unwraps the
 * response into SteamWorkshopResults. QueryFiles serves both the Popular category and text search,
 * while GetEntry asks for one item's details and drops any whose result is not OK.
 * SteamWorkshopEntry maps each item's fields onto a store entry and uses the update time as the
 * version. Installed listing, install, delete and disable go to the StoreBase helpers.
 */
using Newtonsoft.Json;
using ModuleShared;

namespace StorePlugin.Stores
{
	internal class SteamWorkshopStore : StoreBase
	{
		public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("STEAM_API_URL") ?? "https://api.steampowered.com/";
		private const string WorkshopDir = "workshop";
		protected override string DefaultDir => WorkshopDir;

		public SteamWorkshopStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
			: base(app, tasks, datastore) { }

		public override string Name => "Steam Workshop";
		public override string Description => "Steam Workshop items for this game.";
		public override string LogoUrl => "https://store.steampowered.com/favicon.ico";
		public override bool CanInstall => true;
		public override bool CanUninstall => true;
		public override bool CanUpdate => true;
		public override bool CanEnableDisable => true;

		// Read at each use, so a key set or removed later counts.
		private static string? ApiKey => Environment.GetEnvironmentVariable("STEAM_WEB_API_KEY");
		/// <summary>
		/// Null when StoreConfig is null; the id is looked up under this store's Id.
		/// </summary>
		private string? AppId => StoreConfig?.GetStoreGameId(Id);

		/// <summary>
		/// Available exactly when every check below passes.
		/// </summary>
		public override bool Unavailable => UnavailableReason != "";
		/// <summary>
		/// Checks run in order and the first failure wins: with support on but neither app id nor
		/// key set, the reason names the app id.
		/// </summary>
		public override string UnavailableReason =>
			!IsStoreSupported(SupportedStores.SteamWorkshop) ? "Steam Workshop is not supported by this application."
			: string.IsNullOrWhiteSpace(AppId) ? "This application gives no Steam app id."
			: string.IsNullOrWhiteSpace(ApiKey) ? "STEAM_WEB_API_KEY is not set."
			: "";

		public override string BrandColor1 => "#171A21";
		public override string BrandColor2 => "#66C0F4";
		public override string BrandColor3 => "#fff";

		/// <summary>
		/// Only the two meta categories; Workshop tags are not offered as categories.
		/// </summary>
		public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> Task.FromResult<IEnumerable<IStoreCategory>>(
			[
				new StoreCategoryVM { Name = "Popular Items", Description = "Most subscribed", IconName = "trophy", Id = PopularMetaCategory },
				new StoreCategoryVM { Name = "Installed Items", Description = "Installed on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory },
			]);

		/// <summary>
		/// Any id other than Installed, even an unknown one, yields the Popular listing.
		/// </summary>
		public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> categoryId == InstalledMetaCategory ? GetInstalledEntries(page, pageSize, cancellationToken)
				// Else Popular: query type 9 ranks by subscriptions.
				: QueryFiles("query_type=9", page, pageSize, cancellationToken);

		/// <summary>
		/// Type 12 goes with the escaped search_text; a blank term returns an empty page without a
		/// call.
		/// </summary>
		public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
			=> string.IsNullOrWhiteSpace(searchTerm) ? Task.FromResult(PagedRecords<IStoreEntry>.Empty)
				: QueryFiles("query_type=12&search_text=" + Uri.EscapeDataString(searchTerm), page, pageSize, cancellationToken);

		/// <summary>
		/// Page 0 with 50 per page sends page=1&amp;numperpage=50; the caller's query goes last,
		/// after the fixed flags asking for votes, tags and short descriptions.
		/// </summary>
		private async Task<PagedRecords<IStoreEntry>> QueryFiles(string query, int page, int pageSize, CancellationToken ct)
		{
			// The API's pages are 1-based, the store's 0-based.
			SteamWorkshopResults? body = await Call($"QueryFiles/v1/?appid={AppId}&page={page + 1}&numperpage={pageSize}"
				+ "&return_vote_data=true&return_tags=true&return_short_description=true&" + query, ct);
			// A failed call gives an empty page.
			if (body is null)
				return PagedRecords<IStoreEntry>.Empty;

			List<SteamWorkshopEntry> entries = [.. body.Items.Select(i => new SteamWorkshopEntry(i))];
			entries.ForEach(PopulateInstallInfo);
			// Total may exceed the number of items on this page.
			return new PagedRecords<IStoreEntry>(body.Total, page, pageSize, entries);
		}

		public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
		{
			// The id fills the first slot of the publishedfileids array, and only the first
			// returned item is read.
			SteamWorkshopItem? item = (await Call($"GetDetails/v1/?publishedfileids[0]={Uri.EscapeDataString(id)}"
				+ "&includetags=true&includevotes=true&short_description=true", cancellationToken))?.Items.FirstOrDefault();
			// An unknown id still comes back as an item, with a result other than 1 (OK).
			if (item is not { Result: 1 })
				return null;

			SteamWorkshopEntry entry = new(item);
			PopulateInstallInfo(entry);
			return entry;
		}

		/// <summary>One IPublishedFileService call, with the key every call needs; null when it fails.</summary>
		private async Task<SteamWorkshopResults?> Call(string method, CancellationToken ct)
		{
			// The method string must already hold its own "?", because the key is added with "&";
			// each caller's method has one.
			HttpResponseMessage res = await HttpClient.GetAsync($"{ServerBaseURI}IPublishedFileService/{method}&key={ApiKey}", ct);
			if (!res.IsSuccessStatusCode)
				return null;
			// The body is one object whose "response" member holds the results; without that
			// member the call yields null.
			return JsonConvert.DeserializeObject<Dictionary<string, SteamWorkshopResults>>(await res.Content.ReadAsStringAsync(ct))?.GetValueOrDefault("response");
		}

		public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
		{
			IStoreEntry? entryBase = await GetEntry(id, cancellationToken);
			// Null, or another entry type, ends in a failure task.
			if (entryBase is not SteamWorkshopEntry entry)
				return RunningTask.FailureReason($"No such entry with id {id}");

			// Without file_url the shared install fails, naming the missing download URL.
			string fname = Path.GetFileName(entry.Item.FileName);
			// Path.GetFileName keeps the last segment only, so filename maps/arena.zip gives the
			// name arena.zip and extension .zip for the install.
			return RunInstallTask(entry, task => InstallDownloadedEntry(entry, fname, Path.GetExtension(fname), task));
		}

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
			=> DeleteInstalledEntry(id);

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
			=> SetInstalledEntryDisabled(id, disabled);
	}

	internal class SteamWorkshopResults
	{
		/// <summary>
		/// Counts the whole query, not this page.
		/// </summary>
		[JsonProperty("total")] public long Total { get; set; }
		// Steam leaves the list out when it is empty.
		[JsonProperty("publishedfiledetails")] public List<SteamWorkshopItem> Items { get; set; } = [];
	}

	internal class SteamWorkshopItem
	{
		[JsonProperty("publishedfileid")] public string PublishedFileId { get; set; } = "";
		[JsonProperty("result")] public int Result { get; set; }
		[JsonProperty("title")] public string Title { get; set; } = "";
		[JsonProperty("short_description")] public string ShortDescription { get; set; } = "";
		[JsonProperty("file_size")] public long FileSize { get; set; }
		[JsonProperty("file_url")] public string FileUrl { get; set; } = "";
		[JsonProperty("filename")] public string FileName { get; set; } = "";
		[JsonProperty("preview_url")] public string PreviewUrl { get; set; } = "";
		[JsonProperty("creator")] public string Creator { get; set; } = "";
		[JsonProperty("lifetime_subscriptions")] public int LifetimeSubscriptions { get; set; }
		/// <summary>
		/// Kept as a number; SteamWorkshopEntry turns it into the version string.
		/// </summary>
		[JsonProperty("time_updated")] public long TimeUpdated { get; set; }
		[JsonProperty("tags")] public List<SteamWorkshopTag> Tags { get; set; } = [];
		/// <summary>
		/// Starts as an empty object, so a missing vote_data does not leave it null.
		/// </summary>
		[JsonProperty("vote_data")] public SteamWorkshopVoteData VoteData { get; set; } = new();
	}

	/// <summary>A Workshop item as a store entry, reading through to the item.</summary>
	internal class SteamWorkshopEntry(SteamWorkshopItem item) : IStoreEntry
	{
		/// <summary>
		/// InstallEntry reads it for the file name.
		/// </summary>
		internal readonly SteamWorkshopItem Item = item;

		public string Id => Item.PublishedFileId;
		public string? Slug => null;
		public string Name => Item.Title;
		public string? Description => Item.ShortDescription;
		// Items have no version; the time of their last update serves as one.
		public string? Version => Item.TimeUpdated.ToString();
		public string AuthorName => "";
		public string AuthorId => Item.Creator;
		/// <summary>
		/// One tag per display name, in the item's order.
		/// </summary>
		public string[]? Tags => [.. Item.Tags.Select(t => t.DisplayName)];
		public string[]? Categories => null;
		public string[]? Dependencies => null;
		public string[]? Provides => null;
		/// <summary>
		/// Lifetime subscriptions stand in for downloads.
		/// </summary>
		public int DownloadCount => Item.LifetimeSubscriptions;
		public string? DownloadUrl => Item.FileUrl;
		public string? SourceUrl => null;
		public string? IconUrl => Item.PreviewUrl;
		/// <summary>
		/// Built from the id alone, with no API call.
		/// </summary>
		public string? DiscussionUrl => "https://steamcommunity.com/sharedfiles/filedetails/?id=" + Id;
		public string[]? ScreenshotUrls => null;
		// Steam's score runs from 0 to 1, shown as 0 to 5 stars.
		public int? RatingStars => (int)Math.Round(Item.VoteData.Score * 5);
		/// <summary>
		/// Counts every vote, up and down.
		/// </summary>
		public int? RatingCount => (int)(Item.VoteData.VotesUp + Item.VoteData.VotesDown);
		public long? SizeBytes => Item.FileSize;
		public bool IsInstalled { get; set; }
		public string? InstalledVersion { get; set; }
		public DateTime? InstalledDate { get; set; }
		public bool Disabled { get; set; }
		public bool AutoUpdate { get; set; }
	}
}
