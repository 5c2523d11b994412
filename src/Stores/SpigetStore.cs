/*
 * Connects the plugin store to the SpiGet web API for browsing categories, listing and searching
 * resources, and installing Spigot plugins into the plugins folder. Each lookup sends an HTTP GET
 * to ServerBaseURI, deserializes the JSON with Newtonsoft.Json and wraps the results as
 * SpigetEntry objects before returning them. Single-entry lookups are held in a 15-minute
 * in-memory cache that ClearCache empties. Install, delete and enable/disable go through StoreBase
 * helpers, while this class supplies the entry and chooses the downloaded file's name. The file
 * also defines two Steam Workshop JSON shapes.
 */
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
		/// <summary>
		/// Every request URI is built by appending a relative path, so an override set through
		/// SPIGET_API_URL must end with a slash, just like the default.
		/// </summary>
		public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("SPIGET_API_URL") ?? "https://api.spiget.org/v2/";
		public static readonly string ResourceBaseURI = "https://spigotmc.org/";
		private const string PluginsDir = "plugins";
		protected override string DefaultDir => PluginsDir;

		/// <summary>
		/// Only GetEntry adds entries here, keyed by the resource id string. Listing and search
		/// results are never cached.
		/// </summary>
		private readonly InMemoryCache<string, SpigetEntry> EntryCache = new(TimeSpan.FromMinutes(15));

		/// <summary>
		/// Keys must match a category's Name exactly. A hint is only applied to categories that
		/// arrive with a blank IconName.
		/// </summary>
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

		public override bool Unavailable => !IsStoreSupported(SupportedStores.Spiget);
		public override string UnavailableReason => IsStoreSupported(SupportedStores.Spiget) ? string.Empty : "SpiGet support is not enabled for this application.";

		public override string BrandColor1 => "#FEA501";
		public override string BrandColor2 => "#000";
		public override string BrandColor3 => "#fff";

		public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			HttpResponseMessage res = await HttpClient.GetAsync(ServerBaseURI + "categories");
			if (!res.IsSuccessStatusCode)
				return Array.Empty<IStoreCategory>();

			// A failed status or a null JSON body both give an empty category list rather than an
			// exception.
			IEnumerable<SpigetCategory>? categories = JsonConvert.DeserializeObject<IEnumerable<SpigetCategory>>(await res.Content.ReadAsStringAsync());
			if (categories is null)
				return Array.Empty<IStoreCategory>();

			foreach (SpigetCategory c in categories.Where(c => string.IsNullOrWhiteSpace(c.IconName)))
			{
				if (CategoryIconHints.TryGetValue(c.Name, out string? hint))
					c.IconName = hint!;
			}

			List<StoreCategoryVM> list = categories.Select(StoreCategoryVM.CreateFrom).ToList();
			// The two meta categories are placed ahead of the API categories, Popular first and
			// Installed second. GetEntriesForCategory recognises them by these ids.
			list.Insert(0, new StoreCategoryVM { Name = "Popular Plugins", Description = "Frequently downloaded plugins", IconName = "trophy", Id = PopularMetaCategory });
			list.Insert(1, new StoreCategoryVM { Name = "Installed Plugins", Description = "Plugins installed on this server", IconName = "hard_drive_2", Id = InstalledMetaCategory });

			return list;
		}

		public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// Installed plugins come from the local listing instead of SpiGet, so no request is
			// made for this category.
			if (categoryId == InstalledMetaCategory)
				return await GetInstalledEntries(page, pageSize, cancellationToken);

			// Popular asks for all resources sorted by download count, descending because of the
			// leading minus. Any other id is passed into the URI path as a SpiGet category id.
			string baseUri = categoryId == PopularMetaCategory
				? $"{ServerBaseURI}resources?page={page}&size={pageSize}&sort=-downloads"
				: $"{ServerBaseURI}categories/{categoryId}/resources?page={page}&size={pageSize}";
			HttpResponseMessage res = await HttpClient.GetAsync(baseUri);
			if (!res.IsSuccessStatusCode)
				return PagedRecords<IStoreEntry>.Empty;

			// The paging totals come from the response headers, not from the requested page and
			// size, so the returned record reports what the server actually served.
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
			// Install info is refreshed on a cache hit as well, not only when the entry is first
			// fetched.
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
			// A later fetch for the same id overwrites any existing cache slot.
			EntryCache[id] = result;
			PopulateInstallInfo(result);
			return result;
		}

		public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
		{
			IStoreEntry? entryBase = await GetEntry(id);
			if (entryBase is not SpigetEntry entry)
				return RunningTask.FailureReason($"No such entry with id {id}");

			return RunInstallTask(entry, task =>
			{
				// The comparison uses Path.GetExtension output, which includes the leading dot.
				// For example, a download URL ending in "download" with a file type of ".jar" has
				// the extension "" != ".jar", so the name becomes Name + "." + Id + ".jar". A URL
				// ending in "Foo.jar" with type "external" keeps "Foo.jar".
				string fname = Path.GetFileName(entry.DownloadUrl);
				string ext = entry.res.File.Type == "external" ? Path.GetExtension(fname) : entry.res.File.Type;
				if (Path.GetExtension(fname) != ext)
					fname = entry.Name + "." + entry.Id + ext;

				return InstallDownloadedEntry(entry, fname, ext, task);
			});
		}

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
			=> DeleteInstalledEntry(id);

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
			=> SetInstalledEntryDisabled(id, disabled);

		public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			// A blank term returns an empty page without making any request.
			if (string.IsNullOrWhiteSpace(searchTerm))
				return PagedRecords<IStoreEntry>.Empty;

			// Escaping keeps spaces and slashes in the term inside a single path segment.
			string baseUri = $"{ServerBaseURI}search/resources/{Uri.EscapeDataString(searchTerm)}?page={page}&size={pageSize}";
			HttpResponseMessage res = await HttpClient.GetAsync(baseUri);
			if (!res.IsSuccessStatusCode)
				return PagedRecords<IStoreEntry>.Empty;
			// As with the category listing, the paging values are read from the X-Total,
			// X-Page-Size and X-Page-Index headers.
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

		public override void ClearCache()
		{
			// Only the entry cache is dropped. The next GetEntry for any id goes back to the API.
			EntryCache.Clear();
		}
	}

	/// <summary>
	/// JSON shape for a Steam Workshop tag, which maps the snake_case field names to properties
	/// that default to empty strings.
	/// </summary>
	class SteamWorkshopTag
	{
		[JsonProperty("tag")]
		public string Tag { get; set; } = "";
		[JsonProperty("display_name")]
		public string DisplayName { get; set; } = "";
	}

	/// <summary>
	/// JSON shape for Steam Workshop vote data. The up and down counts are longs, and the score is
	/// a double.
	/// </summary>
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
