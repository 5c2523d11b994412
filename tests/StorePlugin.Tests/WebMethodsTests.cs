/*
 * Tests the web methods shared by all stores. Filter selections are saved as copies in settings
 * and handed to the store, and auto-update and disabled flags apply only to installed entries.
 * Clearing store data removes installed files but skips a path outside the base folder. Updates
 * replace older versions, firing install and uninstall events in order, across every store. The
 * repository registers store instances and types but refuses a type derived from another store
 * rather than from StoreBase directly.
 */
using System.Text.Json.Nodes;
using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class WebMethodsTests(StandIns fx)
{
	[Fact]
	public async Task FilterSelectionsAreSavedAsCopiesReportedAndHandedToTheStore()
	{
		var host = await fx.StartAsync();
		// Registering by type has the repository build the store and call its InitAsync, which
		// sets Initialised.
		await host.Plugin.RegisterStore(typeof(RecordingStore));
		Assert.True(host.Plugin.GetStores().OfType<RecordingStore>().Single().Initialised);
		var settings = (Settings)host.Plugin.SettingStores.Single();
		object? changed = null;
		// Records the value of whichever setting raised SettingModified, by compiling its
		// expression and invoking it.
		settings.SettingModified += (_, e) => changed = e.Setting.Compile()();

		var filters = new Dictionary<string, string> { ["GameVersion"] = "1.20" };
		host.Web.SetStoreFilterSelections("RecordingStore", filters);
		// Changing the caller's dictionary after saving must not reach the saved selections, as
		// the filter value check below shows.
		filters["GameVersion"] = "1.8";
		// The returned dictionary is a copy too; adding ServerType to it is not saved.
		host.Web.GetStoreFilterSelections("RecordingStore")["ServerType"] = "paper";
		Assert.Same(settings.Stores, changed);
		// RecordingStore echoes the selections it is handed, so exactly GameVersion=1.20 proves
		// that both copies were kept apart.
		Assert.Equal(["GameVersion=1.20"], await host.Web.GetStoreFilterValues("RecordingStore", "GameVersion"));

		// Null clears the selections, leaving an empty dictionary, not null.
		host.Web.SetStoreFilterSelections("RecordingStore", null);
		Assert.Empty(host.Web.GetStoreFilterSelections("RecordingStore"));
	}

	[Fact]
	public async Task AutoUpdateDisabledAndClearStoreDataActOnInstalledEntries()
	{
		var host = await fx.StartAsync();
		await host.Ended(host.Web.InstallStoreEntry("SpigetStore", "1001"));
		await host.Ended(host.Web.InstallStoreEntry("SpigetStore", "1002"));
		await host.Web.SetStoreEntryDisabled("SpigetStore", "1002", true);
		// A recorded path into a folder beside the base directory, whose name begins with the base's, is skipped.
		Directory.CreateDirectory(host.Dir + "2");
		File.WriteAllText(Path.Combine(host.Dir + "2", "Other.jar"), "");
		host.Plugin.GetStores().Single(s => s.Id == "SpigetStore").FindInstalledItem("1001").EntryInstalledFiles
			.Add($"../../{Path.GetFileName(host.Dir)}2/Other.jar");
		await host.Web.SetStoreEntryAutoUpdate("SpigetStore", "1001", true);
		// Auto-update is still set on 1001 despite the stray recorded path.
		Assert.True((await host.Web.GetStoreEntry("SpigetStore", "1001")).AutoUpdate);

		// 1003 is never installed in this test, so neither setter marks it.
		await host.Web.SetStoreEntryAutoUpdate("SpigetStore", "1003", true);
		await host.Web.SetStoreEntryDisabled("SpigetStore", "1003", true);
		var other = await host.Web.GetStoreEntry("SpigetStore", "1003");
		Assert.False(other.IsInstalled || other.AutoUpdate || other.Disabled);

		// Clearing reports success overall while leaving the sibling's file in place.
		Assert.True(host.Web.ClearStoreData("SpigetStore").Status);
		// Both the enabled jar and the disabled one in plugins.disabled are removed.
		Assert.False(host.Has("plugins", "ChatColors.1001.jar") || host.Has("plugins.disabled", "ChatBundle.jar"));
		Assert.True(File.Exists(Path.Combine(host.Dir + "2", "Other.jar")));
		Assert.False((await host.Web.GetStoreEntry("SpigetStore", "1001")).IsInstalled);
		Assert.Empty((await host.Web.GetStoreEntriesForCategory("SpigetStore", "__INSTALLED__")).Records);
	}

	[Fact]
	public async Task UpdatesInstallNewerVersionsInEveryStore()
	{
		var host = await fx.StartAsync();
		var events = new List<string>();
		var store = host.Plugin.GetStores().Single(s => s.Id == "PaperHangarStore");
		// The handlers are attached to the Hangar store only, so Steam installs add no events.
		store.BeforeInstallEntry += (_, _) => events.Add("before install");
		store.AfterInstallEntry += (_, _) => events.Add("after install");
		store.AfterUninstallEntry += (_, _) => events.Add("after uninstall");
		await host.Ended(host.Web.InstallStoreEntry("PaperHangarStore", "ChatFlow"));
		await host.Ended(host.Web.InstallStoreEntry("SteamWorkshopStore", "4002"));
		Assert.Equal("No updates available.", (await host.Ended(host.Web.UpdateStoreEntries("PaperHangarStore"))).Message);

		using var hangar = fx.Edit(c => c["hangar"]!["versions"]!["ChatFlow"]!.AsArray().Insert(0, JsonNode.Parse(
			"""{ "name": "2.1", "downloads": { "PAPER": { "fileInfo": { "name": "ChatFlow-2.1.jar", "sizeBytes": 1 } } } }""")));
		await host.Ended(host.Web.UpdateStoreEntries("PaperHangarStore"));
		Assert.True(host.Has("plugins", "ChatFlow-2.1.jar") && !host.Has("plugins", "ChatFlow-2.0.jar"));
		// The first two events come from the first install; the update uninstalls 2.0 before
		// installing 2.1.
		Assert.Equal(["before install", "after install", "after uninstall", "before install", "after install"], events);

		// Applied on top of the 2.1 edit still in force. The usings dispose in reverse order, so
		// the catalogue file ends as it began.
		using var both = fx.Edit(c =>
		{
			c["hangar"]!["versions"]!["ChatFlow"]![0]!["name"] = "2.2";
			c["steam"]!["items"]![1]!["time_updated"] = 1720000000;
		});
		// InstallAllUpdates covers every store, which the two installed versions checked next
		// confirm.
		await host.Ended(host.Plugin.InstallAllUpdates());
		Assert.Equal("2.2", (await host.Web.GetStoreEntry("PaperHangarStore", "ChatFlow")).InstalledVersion);
		Assert.Equal("1720000000", (await host.Web.GetStoreEntry("SteamWorkshopStore", "4002")).InstalledVersion);
	}

	[Fact]
	public async Task RepositoryRegistersStoresAndRefusesIndirectSubclasses()
	{
		var host = await fx.StartAsync(controller: true);
		// Built outside the container, with its own status wrapper and an in-memory data store.
		var store = new RecordingStore(new CompositeServerStatus(host.Dir), host.Tasks, new InMemoryDataStore());
		// Registering an instance, unlike a type, leaves InitAsync uncalled, so Initialised stays
		// false.
		host.Plugin.RegisterStore(store);
		Assert.False(Assert.Single(host.Plugin.GetStores().OfType<RecordingStore>()).Initialised);
		Assert.Equal("RecordingStore", Assert.Single(host.Web.GetAvailableStores(), s => s.Name == "Recording").Id);
		Assert.Empty(host.Web.GetStoreFilterKeys("RecordingStore"));

		// DerivedStore subclasses RecordingStore rather than StoreBase, and registering it throws
		// ArgumentException.
		await Assert.ThrowsAsync<ArgumentException>(() => host.Plugin.RegisterStore(typeof(DerivedStore)));
		Assert.Throws<KeyNotFoundException>(() => host.Web.GetStoreFilterKeys("NoSuchStore"));
	}

	/// <summary>A store of another plug-in: it records its start and answers filter values with the selections it is handed.</summary>
	internal class RecordingStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : StoreBase(app, tasks, datastore)
	{
		/// <summary>
		/// Set by InitAsync, so tests can tell whether the repository started the store.
		/// </summary>
		public bool Initialised;
		/// <summary>
		/// Task.FromResult of the assignment both sets the flag and returns a completed task.
		/// </summary>
		public override Task InitAsync() => Task.FromResult(Initialised = true);
		/// <summary>
		/// Answers with "key=value" for each selection handed in, so tests see exactly what the web
		/// layer passed.
		/// </summary>
		public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
			=> Task.FromResult(currentFilters.Select(f => f.Key + "=" + f.Value));

		public override string Name => "Recording";
		public override string Description => "";
		public override string LogoUrl => "";
		public override string BrandColor1 => "";
		public override string BrandColor2 => "";
		public override string BrandColor3 => "";
		public override bool Unavailable => false;
		/// <summary>
		/// Every capability is false and the browsing members throw NotSupportedException; the
		/// tests only register the store, read its filters and check whether it started.
		/// </summary>
		public override bool CanInstall => false;
		public override bool CanUninstall => false;
		public override bool CanUpdate => false;
		public override bool CanEnableDisable => false;
		public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType t, int p = 0, int s = 50, CancellationToken c = default) => throw new NotSupportedException();
		public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType t, string id, string type = "", int p = 0, int s = 50, CancellationToken c = default) => throw new NotSupportedException();
		public override Task<IStoreEntry> GetEntry(string id, CancellationToken c = default) => throw new NotSupportedException();
		public override Task<RunningTask> InstallEntry(string id, CancellationToken c = default) => throw new NotSupportedException();
		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken c = default) => throw new NotSupportedException();
		public override Task<ActionResult> DeleteEntry(string id, CancellationToken c = default) => throw new NotSupportedException();
		public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType t, string term, int p = 0, int s = 50, CancellationToken c = default) => throw new NotSupportedException();
	}

	/// <summary>
	/// Adds nothing to RecordingStore; it serves only as an indirect subclass of StoreBase.
	/// </summary>
	internal class DerivedStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : RecordingStore(app, tasks, datastore);
}
