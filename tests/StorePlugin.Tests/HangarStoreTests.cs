/*
 * Tests the Hangar store. Browsing gives twelve categories starting with the popular and installed
 * pseudo-categories, listings that leave out a project without a PAPER version, case-insensitive
 * search, and details taken from the newest version with a PAPER download. An unknown id is
 * refused with an error text. A second test installs ChatFlow into plugins and publishes 2.1
 * through a catalogue edit so the listing reports an update. It then uninstalls and checks that
 * the jar and the install record are gone.
 */
using System.Text.Json.Nodes;
using ModuleShared;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class HangarStoreTests(StandIns fx)
{
	private const string Store = "PaperHangarStore";

	[Fact]
	public async Task BrowsesCategoriesEntriesSearchAndDetails()
	{
		var host = await fx.StartAsync();
		var categories = (await host.Web.GetStoreCategories(Store)).ToList();
		Assert.Equal(12, categories.Count);
		Assert.Equal(["__POPULAR__", "__INSTALLED__", "admin_tools", "chat"], categories.Take(4).Select(c => c.Id));
		Assert.Equal("World Management", categories[10].Name);

		// ProxyChat, a chat project with no PAPER version, is never listed.
		var page = await host.Web.GetStoreEntriesForCategory(Store, "chat", page: 1, pageSize: 1);
		Assert.Equal(2, page.TotalCount);
		Assert.Equal("MuteChat", Assert.Single(page.Records).Name);
		var popular = await host.Web.GetStoreEntriesForCategory(Store, "__POPULAR__");
		Assert.Equal(["TerraShape", "ChatFlow", "MuteChat"], popular.Records.Select(e => e.Name));
		Assert.Equal(["ChatFlow", "MuteChat"], (await host.Web.SearchStore(Store, "CHAT")).Records.Select(e => e.Name));

		// The newest version is the newest with a PAPER download.
		var entry = await host.Web.GetStoreEntry(Store, "ChatFlow");
		Assert.Equal(("ChatFlow", "2.0", "alice", 9000, 120, 20480L, "https://hangar.invalid/chatflow.png", "chat"),
			(entry.Name, entry.Version, entry.AuthorName, entry.DownloadCount, entry.RatingCount, entry.SizeBytes, entry.IconUrl, entry.Categories.Single()));
		Assert.Null(await host.Web.GetStoreEntry(Store, "nope"));
		// Installing an unknown id is refused with this Reason rather than producing a task that
		// fails.
		Assert.Equal("No such entry with id nope", (await host.Web.InstallStoreEntry(Store, "nope")).Reason);
	}

	[Fact]
	public async Task InstallsRecordsAndUninstallsTheJar()
	{
		var host = await fx.StartAsync();
		Assert.Equal(TaskState.Completed, (await host.Ended(host.Web.InstallStoreEntry(Store, "ChatFlow"))).State);
		Assert.True(host.Has("plugins", "ChatFlow-2.0.jar"));
		var installed = Assert.Single((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records);
		Assert.Equal(("ChatFlow", "2.0", false), (installed.Id, installed.InstalledVersion, installed.UpdateAvailable));

		using (fx.Edit(c => c["hangar"]!["versions"]!["ChatFlow"]!.AsArray().Insert(0,
			JsonNode.Parse("""{ "name": "2.1", "downloads": { "PAPER": { "fileInfo": { "name": "ChatFlow-2.1.jar", "sizeBytes": 1 } } } }"""))))
			Assert.True((await host.Web.GetStoreEntriesForCategory(Store, "chat")).Records.First().UpdateAvailable);

		// Status reports whether the uninstall succeeded; afterwards both the jar and the
		// __INSTALLED__ record must be gone.
		Assert.True((await host.Web.UninstallStoreEntry(Store, "ChatFlow")).Status);
		Assert.False(host.Has("plugins", "ChatFlow-2.0.jar"));
		Assert.Empty((await host.Web.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records);
	}
}
