using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class CurseForgeStoreTests(StandIns fx)
{
	private const string Store = "CurseForgeStore";

	[Fact]
	public async Task WithoutTheKeyIsUnavailableWithTheReason()
	{
		Environment.SetEnvironmentVariable("CURSEFORGE_API_KEY", null);
		try
		{
			var host = await fx.StartAsync();
			var store = host.Web.GetAvailableStores().Single(s => s.Id == Store);
			Assert.True(store.Unavailable);
			Assert.Contains("CURSEFORGE_API_KEY", store.UnavailableReason);
		}
		finally
		{
			// Runs even when an assertion fails, because every test in the collection shares the
			// process environment.
			Environment.SetEnvironmentVariable("CURSEFORGE_API_KEY", "test-key");
		}
	}

	[Fact]
	public async Task BrowsesTheGamesCategoriesSearchAndMods()
	{
		var host = await fx.StartAsync();
		Assert.False(host.Web.GetAvailableStores().Single(s => s.Id == Store).Unavailable);
		Assert.Equal(["__POPULAR__", "__INSTALLED__", "421", "424"], (await host.Web.GetStoreCategories(Store)).Select(c => c.Id));

		var tools = await host.Web.GetStoreEntriesForCategory(Store, "421", page: 1, pageSize: 1);
		// Pages start at 0, as the Steam tests show, so page 1 of size 1 is the second of category
		// 421's two records.
		Assert.Equal((2L, 1), (tools.TotalCount, tools.Page));
		Assert.Equal("Tool Belt Pack", Assert.Single(tools.Records).Name);
		Assert.Equal(["Copper Tools", "Fancy Capes", "Tool Belt Pack"],
			(await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__")).Records.Select(e => e.Name));

		// "c" matches every mod of this game and one of another game.
		var found = await host.Web.SearchStore(Store, "C", page: 1, pageSize: 2);
		// TotalCount counts all three matches, while page 1 of size 2 holds only the third.
		Assert.Equal((3L, 1), (found.TotalCount, found.Page));
		Assert.Equal("Tool Belt Pack", Assert.Single(found.Records).Name);

		// The version and size are the main file's, not the first listed.
		var mod = await host.Web.GetStoreEntry(Store, "7001");
		Assert.Equal(("1.2", 2100L, "smith"), (mod.Version, mod.SizeBytes, mod.AuthorName));
		Assert.Null(await host.Web.GetStoreEntry(Store, "999"));
	}

	[Fact]
	public async Task InstallsAZipIntoModsAndRefusesAModWithoutDownload()
	{
		var host = await fx.StartAsync();
		// Ended waits for this install and for any task started meanwhile, so the files are
		// checked only after all the work has ended.
		var task = await host.Ended(host.Web.InstallStoreEntry(Store, "7002"));
		Assert.Equal(TaskState.Completed, task.State);
		Assert.True(host.Has("mods", "Tool Belt Pack.jar") && host.Has("mods", "lib", "SharedLib.jar"));
		var installed = Assert.Single((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records);
		Assert.Equal(("7002", "2.0", false), (installed.Id, installed.InstalledVersion, installed.UpdateAvailable));

		task = await host.Ended(host.Web.InstallStoreEntry(Store, "7003"));
		Assert.Equal(TaskState.Failed, task.State);
		Assert.Contains("author allows no third-party download", task.Message);
		Assert.False(host.Has("mods", "FancyCapes-0.9.jar"));
	}
}
