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
		Assert.Equal(["SpigetStore", "ModrinthStore", "PaperHangarStore", "CurseForgeStore", "SteamWorkshopStore"],
			host.Web.GetAvailableStores().Select(s => s.Id).Order().ToArray().Length == 5 ? host.Web.GetAvailableStores().Select(s => s.Id).ToArray() : []);
		Assert.Same(host.Plugin, host.Features.Features[typeof(IStoreRepository)]);
	}

	[Fact]
	public async Task BrowsesCategoriesEntriesSearchAndDetails()
	{
		var host = await fx.StartAsync();
		var categories = (await host.Web.GetStoreCategories(Store)).ToList();
		Assert.Equal(["__POPULAR__", "__INSTALLED__", "10", "12"], categories.Select(c => c.Id));
		Assert.Equal(["trophy", "hard_drive_2", "chat", "construction"], categories.Select(c => c.IconName));

		var page = await host.Web.GetStoreEntriesForCategory(Store, "10", pageSize: 1);
		Assert.Equal(2, page.TotalCount);
		Assert.Equal("ChatColors", Assert.Single(page.Records).Name);
		var popular = await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__");
		Assert.Equal(["WorldPack", "ChatColors", "ChatBundle"], popular.Records.Select(e => e.Name));

		Assert.Equal(["ChatColors", "ChatBundle"], (await host.Web.SearchStore(Store, "chat")).Records.Select(e => e.Name));
		Assert.Equal(0, (await host.Web.SearchStore(Store, " ")).TotalCount);

		var entry = await host.Web.GetStoreEntry(Store, "1001");
		Assert.Equal(("2.1.0", "71", 12800L, false), (entry.Version, entry.AuthorId, entry.SizeBytes, entry.IsInstalled));
		Assert.Null(await host.Web.GetStoreEntry(Store, "999"));
		Assert.Equal("No such entry with id 999", (await host.Web.InstallStoreEntry(Store, "999")).Reason);
	}
}
