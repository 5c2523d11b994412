/*
 * Tests the Spiget store and the host wiring. A game instance starts five stores and registers the
 * plugin as IStoreRepository. Browsing pages categories, orders the popular list, searches
 * case-insensitively and finds nothing for a blank term, and reuses entry details so a catalogue
 * edit goes unseen. The install test installs three resources and moves a disabled entry's files
 * to plugins.disabled and back. It refuses an uninstall whose recorded path escapes plugins into a
 * folder with a similar name, and keeps lib/SharedLib.jar when ChatBundle is uninstalled.
 */
using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class SpigetStoreTests(StandIns fx)
{
	private const string Store = "SpigetStore";

	[Fact]
	public async Task GameInstanceStartsTheFiveStoresAndRegistersTheRepository()
	{
		var host = await fx.StartAsync();
		Assert.Equal(["CurseForgeStore", "ModrinthStore", "PaperHangarStore", "SpigetStore", "SteamWorkshopStore"],
			host.Web.GetAvailableStores().Select(s => s.Id).Order());
		// Assert.Same checks that the registered feature is the plugin instance itself, not a copy
		// or wrapper.
		Assert.Same(host.Plugin, host.Features.Features[typeof(IStoreRepository)]);
	}

	[Fact]
	public async Task BrowsesCategoriesEntriesSearchAndDetails()
	{
		var host = await fx.StartAsync();
		var categories = (await host.Web.GetStoreCategories(Store)).ToList();
		Assert.Equal(["__POPULAR__", "__INSTALLED__", "10", "12"], categories.Select(c => c.Id));
		Assert.Equal(["trophy", "hard_drive_2", "chat", "construction"], categories.Select(c => c.IconName));

		var page = await host.Web.GetStoreEntriesForCategory(Store, "10", page: 1, pageSize: 1);
		Assert.Equal((2L, 1), (page.TotalCount, page.Page));
		Assert.Equal("ChatBundle", Assert.Single(page.Records).Name);
		var popular = await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__");
		Assert.Equal(["WorldPack", "ChatColors", "ChatBundle"], popular.Records.Select(e => e.Name));

		Assert.Equal(["ChatColors", "ChatBundle"], (await host.Web.SearchStore(Store, "CHAT")).Records.Select(e => e.Name));
		// A search term of a single space yields a total of 0, not every resource.
		Assert.Equal(0, (await host.Web.SearchStore(Store, " ")).TotalCount);

		var entry = await host.Web.GetStoreEntry(Store, "1001");
		Assert.Equal(("ChatColors", "2.1.0", "71", 12800L, false), (entry.Name, entry.Version, entry.AuthorId, entry.SizeBytes, entry.IsInstalled));
		// The edit is reverted when this using statement ends, so later reads see 2.1.0 again in
		// any case.
		using (fx.Edit(c => c["spiget"]!["resources"]![0]!["version"]!["uuid"] = "2.2.0"))
			Assert.Equal("2.1.0", (await host.Web.GetStoreEntry(Store, "1001")).Version); // reused for 15 minutes
		Assert.Null(await host.Web.GetStoreEntry(Store, "999"));
		Assert.Equal("No such entry with id 999", (await host.Web.InstallStoreEntry(Store, "999")).Reason);
	}

	[Fact]
	public async Task InstallsDisablesAndUninstallsKeepingSharedFiles()
	{
		var host = await fx.StartAsync();
		foreach (var id in new[] { "1001", "1002", "1003" })
			Assert.Equal(TaskState.Completed, (await host.Ended(host.Web.InstallStoreEntry(Store, id))).State);
		// 1001 installs as ChatColors.1001.jar, and 1002 as ChatBundle.jar with its lib folder
		// beside it.
		Assert.True(host.Has("plugins", "ChatColors.1001.jar") && host.Has("plugins", "ChatBundle.jar") && host.Has("plugins", "lib", "SharedLib.jar"));
		var installed = (await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records.ToList();
		// The installed list is in name order: id order would give ChatColors, ChatBundle,
		// WorldPack.
		Assert.Equal(["ChatBundle", "ChatColors", "WorldPack"], installed.Select(e => e.Name));
		Assert.All(installed, e => Assert.Equal(e.Version, e.InstalledVersion));
		// Page 1 of size 2 holds only the third name, WorldPack.
		Assert.Equal("WorldPack", Assert.Single((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__", page: 1, pageSize: 2)).Records).Name);

		await host.Web.SetStoreEntryDisabled(Store, "1002", true);
		// Disabling moves the entry's whole file set, lib folder included, under plugins.disabled.
		Assert.True(host.Has("plugins.disabled", "ChatBundle.jar") && host.Has("plugins.disabled", "lib", "SharedLib.jar"));
		Assert.False(host.Has("plugins", "ChatBundle.jar"));
		Assert.True((await host.Web.GetStoreEntry(Store, "1002")).Disabled);
		await host.Web.SetStoreEntryDisabled(Store, "1002", false);
		Assert.True(host.Has("plugins", "ChatBundle.jar") && host.Has("plugins", "lib", "SharedLib.jar"));

		// A recorded path into a folder beside plugins, whose name begins with "plugins", is refused.
		Directory.CreateDirectory(Path.Combine(host.Dir, "plugins2"));
		File.WriteAllText(Path.Combine(host.Dir, "plugins2", "Other.jar"), "");
		// From plugins, "../plugins2/Other.jar" reaches a sibling whose name begins with
		// "plugins". The refusal shows that containment compares whole folder names: the uninstall
		// fails as a whole and the file stays.
		host.Plugin.GetStores().Single(s => s.Id == Store).FindInstalledItem("1001").EntryInstalledFiles.Add("../plugins2/Other.jar");
		Assert.False((await host.Web.UninstallStoreEntry(Store, "1001")).Status);
		Assert.True(host.Has("plugins2", "Other.jar"));

		Assert.True((await host.Web.UninstallStoreEntry(Store, "1002")).Status);
		Assert.False(host.Has("plugins", "ChatBundle.jar"));
		// The shared library jar survives ChatBundle's uninstall even though ChatBundle's own jar
		// is removed.
		Assert.True(host.Has("plugins", "lib", "SharedLib.jar"));
		Assert.False((await host.Web.GetStoreEntry(Store, "1002")).IsInstalled);
	}
}
