/*
 * Tests the controller host's theme store end to end. A shell script builds a local git
 * repository, and git's environment configuration redirects the public repository URL to it. The
 * test then runs from a temporary working folder that holds a legacy theme file, checks the one
 * store listed, its categories, a category listing and an entry's screenshots, and checks that the
 * legacy file is gone. The working directory and environment variables belong to the whole
 * process, so the finally block restores both.
 */
using System.Diagnostics;

namespace StorePlugin.Tests;

[Collection("stand-ins")]
public class ControllerTests(StandIns fx)
{
	private const string Store = "AmpThemesStore";

	[Fact]
	public async Task ControllerListsRepositoryThemes()
	{
		string root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "StorePlugin.sln"))) root = Path.GetDirectoryName(root)!;
		string repo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AMPThemes");
		using var make = Process.Start("sh", [Path.Combine(root, "stubs", "AMPThemes", "make-repo.sh"), repo]);
		await make.WaitForExitAsync();
		Assert.Equal(0, make.ExitCode);
		// AmpThemesStore clones into ./WebRoot/Themes and removes legacy themes there (Aura.css).
		string work = Directory.CreateTempSubdirectory().FullName, themes = Path.Combine(work, "WebRoot", "Themes");
		Directory.CreateDirectory(themes);
		File.WriteAllText(Path.Combine(themes, "Aura.css"), "legacy");
		(string Name, string Value)[] git = [("GIT_CONFIG_COUNT", "1"), ("GIT_CONFIG_KEY_0", $"url.{repo}.insteadOf"),
			("GIT_CONFIG_VALUE_0", "https://github.com/CaldaNix/AMPThemes.git")];
		// Saved before any change so the finally block can put back each variable, including null
		// for one that was unset.
		var before = git.Select(v => Environment.GetEnvironmentVariable(v.Name)).ToArray();
		var cwd = Directory.GetCurrentDirectory();
		try
		{
			// Must come before StartAsync, because the relative ./WebRoot/Themes path resolves
			// against the current directory.
			Directory.SetCurrentDirectory(work);
			foreach (var (name, value) in git) Environment.SetEnvironmentVariable(name, value);
			var host = await fx.StartAsync(controller: true);

			var store = Assert.Single(host.Web.GetAvailableStores());
			Assert.Equal((Store, false), (store.Id, store.CanInstall)); // its install is not supported
			var categories = (await host.Web.GetStoreCategories(Store)).ToList();
			Assert.Equal(["Official", "Contributor", "Dark", "Untagged"], categories.Select(c => c.Id));
			Assert.Equal(["verified", "group", "moon_stars", "label"], categories.Select(c => c.IconName));
			Assert.Equal(["Themes developed by CaldaNix.", "Themes contributed by the community.", "Themes with dark color schemes.",
				"Themes without specific tags that have not yet been categorised."], categories.Select(c => c.Description));
			Assert.Equal(["Midnight"], (await host.Web.GetStoreEntriesForCategory(Store, "Dark")).Records.Select(e => e.Id));
			Assert.Equal(["/theme/Midnight/preview.png"], (await host.Web.GetStoreEntry(Store, "Midnight")).ScreenshotUrls);
			Assert.False(File.Exists(Path.Combine(themes, "Aura.css")));
		}
		finally
		{
			Directory.SetCurrentDirectory(cwd);
			for (int i = 0; i < git.Length; i++) Environment.SetEnvironmentVariable(git[i].Name, before[i]);
		}
	}
}
