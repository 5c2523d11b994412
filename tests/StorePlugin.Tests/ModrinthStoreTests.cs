using System.Text.Json.Nodes;
using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class ModrinthStoreTests(StandIns fx)
{
	private const string Store = "ModrinthStore";
	/// <summary>
	/// Used by both tests, and also compared against the Filters recorded on the installed item.
	/// </summary>
	private static readonly Dictionary<string, string> PaperOn1206 = new() { ["GameVersion"] = "1.20.6", ["ServerType"] = "paper" };

	[Fact]
	public async Task BrowsesWithAndWithoutSavedSelections()
	{
		var host = await fx.StartAsync();
		Assert.Equal(["GameVersion", "ServerType"], host.Web.GetStoreFilterKeys(Store));
		Assert.Equal(["1.21", "1.20.6"], await host.Web.GetStoreFilterValues(Store, "GameVersion"));
		Assert.Equal(["paper", "spigot"], await host.Web.GetStoreFilterValues(Store, "ServerType"));
		var categories = (await host.Web.GetStoreCategories(Store)).ToList();
		Assert.Equal(["__POPULAR__", "__INSTALLED__", "economy", "utility"], categories.Select(c => c.Id));
		// categories[3] is utility; its icon comes through as SVG text.
		Assert.Equal("<svg/>", categories[3].IconSvg);

		Assert.Equal(["Homes", "Coins", "Shops"], (await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__")).Records.Select(e => e.Name));
		var economy = await host.Web.GetStoreEntriesForCategory(Store, "economy", pageSize: 1);
		Assert.Equal((2L, "Coins", "1.2"), (economy.TotalCount, economy.Records.Single().Name, economy.Records.Single().Version));
		Assert.Equal(["Coins", "Shops", "Homes"], (await host.Web.SearchStore(Store, "O")).Records.Select(e => e.Name));

		host.Web.SetStoreFilterSelections(Store, PaperOn1206);
		// With paper on 1.20.6 selected, Shops leaves the economy listing and Coins shows 1.1, its
		// newest version matching both values.
		Assert.Equal(["Coins 1.1"], (await host.Web.GetStoreEntriesForCategory(Store, "economy")).Records.Select(e => $"{e.Name} {e.Version}"));
		Assert.Equal(["Coins 1.1", "Homes 3.0"], (await host.Web.SearchStore(Store, "o")).Records.Select(e => $"{e.Name} {e.Version}"));

		var entry = await host.Web.GetStoreEntry(Store, "Mr1");
		// Details still report 1.2 and its size even though the selections favour 1.1.
		Assert.Equal(("1.2", 1200L, "https://i.example/c"), (entry.Version, entry.SizeBytes, entry.DiscussionUrl));
		Assert.Equal(["https://g.example/c.png"], entry.ScreenshotUrls);
		Assert.Null(await host.Web.GetStoreEntry(Store, "Mr9"));
		Assert.Equal("No such entry with id Mr9", (await host.Web.InstallStoreEntry(Store, "Mr9")).Reason);
	}

	[Fact]
	public async Task InstallsAndUpdatesTheNewestVersionMatchingTheSelections()
	{
		var host = await fx.StartAsync();
		host.Web.SetStoreFilterSelections(Store, PaperOn1206);
		Assert.Equal(TaskState.Completed, (await host.Ended(host.Web.InstallStoreEntry(Store, "Mr1"))).State);
		Assert.True(host.Has("plugins", "Coins-1.1.jar"));
		// Only the primary file of the chosen version is installed; Coins-src.jar must not appear.
		Assert.False(host.Has("plugins", "Coins-src.jar"));
		Assert.Equal(PaperOn1206, host.Plugin.GetStores().Single(s => s.Id == Store).FindInstalledItem("Mr1").Filters);
		// The update check looks up what the recorded filters match, so the spigot 1.2 is no update.
		var installed = (await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records.Single();
		Assert.Equal(("1.1", false), (installed.Version, installed.UpdateAvailable));

		// Inserted at index 1 of the first project's versions. The using keeps the edit until the
		// test ends, and the next listing sees it because the catalogue is reread per request.
		using var _ = fx.Edit(c => c["modrinth"]!["projects"]![0]!["versions"]!.AsArray().Insert(1, JsonNode.Parse("""
			{ "id": "c13", "version_number": "1.3", "loaders": ["paper"], "game_versions": ["1.20.6"], "files": [{ "filename": "Coins-1.3.jar", "primary": true, "size": 1300 }] }
			""")));
		installed = (await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records.Single();
		Assert.Equal(("1.3", true), (installed.Version, installed.UpdateAvailable));
		// The update replaces 1.1 with 1.3 and keeps the same recorded filters.
		Assert.Equal(TaskState.Completed, (await host.Ended(host.Web.UpdateStoreEntry(Store, "Mr1"))).State);
		Assert.True(host.Has("plugins", "Coins-1.3.jar"));
		Assert.False(host.Has("plugins", "Coins-1.1.jar"));
		Assert.Equal(PaperOn1206, host.Plugin.GetStores().Single(s => s.Id == Store).FindInstalledItem("Mr1").Filters);
	}
}
