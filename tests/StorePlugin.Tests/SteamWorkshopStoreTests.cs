/*
 * Tests the Steam Workshop store. It is unavailable, with the reason given, when STEAM_WEB_API_KEY
 * is missing, and available again once the key is restored. It has only the two pseudo-categories,
 * pages the popular list across two pages and searches case-insensitively. It reads one item's
 * details, installs into workshop and uninstalls, and an item with no file fails its task.
 */
using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class SteamWorkshopStoreTests(StandIns fx)
{
	private const string Store = "SteamWorkshopStore";

	[Fact]
	public async Task IsUnavailableWithoutTheKey()
	{
		// Cleared before StartAsync so the new host's store starts without a key; the finally
		// block restores the value StandIns set for the other tests.
		Environment.SetEnvironmentVariable("STEAM_WEB_API_KEY", null);
		try
		{
			var store = (await fx.StartAsync()).Web.GetAvailableStores().Single(s => s.Id == Store);
			Assert.True(store.Unavailable);
			Assert.Contains("STEAM_WEB_API_KEY", store.UnavailableReason);
		}
		finally
		{
			Environment.SetEnvironmentVariable("STEAM_WEB_API_KEY", "test-key");
		}
		// A fresh host started after restoring the key shows the store available, so availability
		// follows the key present when the host starts.
		Assert.False((await fx.StartAsync()).Web.GetAvailableStores().Single(s => s.Id == Store).Unavailable);
	}

	[Fact]
	public async Task BrowsesPopularSearchAndDetails()
	{
		var host = await fx.StartAsync();
		Assert.Equal(["__POPULAR__", "__INSTALLED__"], (await host.Web.GetStoreCategories(Store)).Select(c => c.Id));

		var first = await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__", pageSize: 3);
		// With size 3, the default page 0 holds three items and page 1 the fourth, so joining them
		// gives all four in popular order.
		var second = await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__", page: 1, pageSize: 3);
		Assert.Equal(4, first.TotalCount);
		Assert.Equal(["Quick Chat", "Better Maps", "Map Tools", "Cloud Skins"], first.Records.Concat(second.Records).Select(e => e.Name));

		Assert.Equal(["Better Maps", "Map Tools"], (await host.Web.SearchStore(Store, "MAP")).Records.Select(e => e.Name));

		var entry = await host.Web.GetStoreEntry(Store, "4001");
		// Version is a number given as text; WebMethodsTests changes time_updated for another item
		// and sees InstalledVersion follow it.
		Assert.Equal(("1700000000", "76561198000000001", 900, 20480L, 4, 100), (entry.Version, entry.AuthorId, entry.DownloadCount, entry.SizeBytes, entry.RatingStars, entry.RatingCount));
		Assert.Equal(["Maps"], entry.Tags);
		Assert.Equal("https://steamcommunity.com/sharedfiles/filedetails/?id=4001", entry.DiscussionUrl);
		Assert.Null(await host.Web.GetStoreEntry(Store, "999"));
	}

	[Fact]
	public async Task InstallsAndUninstallsAnItemAndFailsOneWithoutFile()
	{
		var host = await fx.StartAsync();
		Assert.Equal(TaskState.Completed, (await host.Ended(host.Web.InstallStoreEntry(Store, "4001"))).State);
		// The item's zip unpacks into workshop with its lib folder.
		Assert.True(host.Has("workshop", "Better Maps.jar") && host.Has("workshop", "lib", "SharedLib.jar"));
		var installed = Assert.Single((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records);
		Assert.Equal(("4001", true, "1700000000"), (installed.Id, installed.IsInstalled, installed.InstalledVersion));

		Assert.True((await host.Web.UninstallStoreEntry(Store, "4001")).Status);
		Assert.False(host.Has("workshop", "Better Maps.jar"));
		Assert.Empty((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records);

		// Installing 4004 is not refused up front: it starts a task that ends Failed with this
		// message.
		var failed = await host.Ended(host.Web.InstallStoreEntry(Store, "4004"));
		Assert.Equal(TaskState.Failed, failed.State);
		Assert.Contains("No download URL", failed.Message);
	}
}
