/*
 * Lists colour themes kept as folders in a git checkout under WebRoot/Themes, and offers them for
 * browsing and preview only. Each time the cache loads its value, LoadAvailableThemes clones or
 * pulls the repository using the git found on PATH. It then reads each theme folder's info.json,
 * or fills in defaults, into ThemeStoreItem objects. The category, entry and search queries all
 * filter that cached list in memory, and a theme's tags act as its categories. Once at least one
 * theme is found, loose theme and image files left directly in the Themes and Images folders are
 * deleted.
 */
using ModuleShared;
using Newtonsoft.Json;
using System.IO;

namespace StorePlugin.Stores
{
	public class AmpThemesStore : StoreBase
	{
		/// <summary>
		/// Shape of a theme folder's info.json. Json.NET keeps these initial values for keys the
		/// file leaves out, so a file without a Version still reports "1.0".
		/// </summary>
		public class ThemeInfo
		{
			public string Name { get; set; } = string.Empty;
			public string Version { get; set; } = "1.0";
			public string UpdatedDate { get; set; } = string.Empty;
			public string Description { get; set; } = string.Empty;
			public string Author { get; set; } = string.Empty;
			public string URL { get; set; } = string.Empty;
			public string[] Tags { get; set; } = [];
		}

		/// <summary>
		/// Adapts ThemeInfo to the store entry interface, with the preview image URL (or null)
		/// fixed at load time. It has no download or source URL because themes arrive through the
		/// git checkout rather than per-entry installs.
		/// </summary>
		public class ThemeStoreItem(ThemeInfo info, string? previewImageUrl) : IStoreEntry
		{
			/// <summary>
			/// Id, Slug and Name all use the theme's Name, so two folders whose info.json give the
			/// same Name share one Id, and GetEntry returns whichever comes first in directory
			/// order.
			/// </summary>
			public string Id => info.Name;
			public string Slug => info.Name;
			public string Name => info.Name;
			public string Description => info.Description;
			public string Version => info.Version;
			public string AuthorName => info.Author;
			public string AuthorId => info.Author;
			public string[] Tags => info.Tags;
			/// <summary>
			/// Tags double as categories, so the category ids built by GetCategories are exactly
			/// the tag strings that GetEntriesForCategory matches against.
			/// </summary>
			public string[] Categories => info.Tags;
			public string[] Dependencies => [];
			public string[] Provides => [];
			/// <summary>
			/// -1 stands in for "no count" because DownloadCount is not nullable here.
			/// </summary>
			public int DownloadCount => -1;
			public string DownloadUrl => string.Empty;
			public string SourceUrl => string.Empty;
			public string IconUrl => previewImageUrl ?? string.Empty;
			public string DiscussionUrl => "https://github.com/CaldaNix/AMPThemes/issues";
			/// <summary>
			/// Holds the one preview image when there is one, and an empty array otherwise.
			/// </summary>
			public string[] ScreenshotUrls => previewImageUrl != null ? [previewImageUrl] : [];
			public int? RatingStars => null;
			public int? RatingCount => null;
			public long? SizeBytes => null;
			public bool IsInstalled { get; set; } = false;
			public string? InstalledVersion { get; set; } = null;
			public DateTime? InstalledDate { get; set; } = null;
			public bool Disabled { get; set; } = false;
			public bool AutoUpdate { get; set; } = false;
		}

		public override string Name => "AMP Themes";

		public override string Description => "Update AMPs look and feel with additional themes.";

		public override string LogoUrl => "/Images/AppIcon.png";
		public override string BrandColor1 => "#9C84DF";
		public override string BrandColor2 => "#658647";
		public override string BrandColor3 => "#ffffff";

		public override bool Unavailable => false;
		/// <summary>
		/// Every capability except preview is off, so the store only lists themes; the install,
		/// delete and disable methods below throw NotSupportedException.
		/// </summary>
		public override bool CanInstall => false;
		public override bool CanUninstall => false;
		public override bool CanUpdate => false;
		public override bool CanEnableDisable => false;
		public override bool CanPreview => true;

		/// <summary>
		/// Descriptions for known tags; GetCategories falls back to "Themes tagged with
		/// '&lt;tag&gt;'" for any tag not listed, such as Retro.
		/// </summary>
		private readonly Dictionary<string, string> TagDescriptions = new()
		{
			{ "Dark", "Themes with dark color schemes." },
			{ "Light", "Themes with light color schemes." },
			{ "Modern", "Modern and sleek themes." },
			{ "Classic", "Classic and traditional themes." },
			{ "Minimal", "Minimalistic themes with clean designs." },
			{ "Contributor", "Themes contributed by the community." },
			{ "Official", "Themes developed by CaldaNix." },
			{ "Untagged", "Themes without specific tags that have not yet been categorised." },
			{ "Featured", "Best community themes handpicked by CaldaNix." }
		};

		/// <summary>
		/// Icon names for category buttons; an unlisted tag gets an empty icon name.
		/// </summary>
		private readonly Dictionary<string, string> TagIconNames = new()
		{
			{ "Featured", "star" },
			{ "Dark", "moon_stars" },
			{ "Light", "wb_sunny" },
			{ "Modern", "ev_station" },
			{ "Classic", "deskphone" },
			{ "Retro", "fax" },
			{ "Minimal", "crop_square" },
			{ "Contributor", "group" },
			{ "Official", "verified" },
			{ "Untagged", "label" }
		};

		/// <summary>
		/// Holds the theme list built by LoadAvailableThemes; it is created with a one-hour time
		/// span, and every query reads it through Value.
		/// </summary>
		private readonly CachedValue<List<ThemeStoreItem>> availableThemesCache;
		private readonly ILogger log;

		public AmpThemesStore(IApplicationWrapper app, IRunningTasksManager tasks,
			IDataStoreProvider datastore, ILogger log) : base(app, tasks, datastore)
		{
			availableThemesCache = new CachedValue<List<ThemeStoreItem>>(LoadAvailableThemes, false, TimeSpan.FromHours(1));
			this.log = log;
		}

		/// <summary>
		/// Fills the cache once at start-up, which runs the git clone or pull and the folder scan
		/// before any query reads it.
		/// </summary>
		public override async Task InitAsync()
		{
			await availableThemesCache.PopulateAsync();
		}

		/// <summary>
		/// Brings the theme checkout up to date and reports problems as a failed ActionResult
		/// rather than throwing. LoadAvailableThemes only logs that failure, so a missing git or a
		/// failed pull still lets any themes already on disk be listed.
		/// </summary>
		private static async Task<ActionResult> UpdateRepository()
		{
			// Looks for git.exe on Windows and git elsewhere; a null result means neither was
			// found on PATH.
			var gitPath = OperatingSystem.IsWindows() ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");
			if (gitPath == null)
			{
				return ActionResult.FailureReason($"Git is not installed or not found in the system PATH. Please install Git to enable theme updates from the AMP Themes store.",
					"", null);
			}

			// Path.GetFullPath resolves against the process's current directory, so WebRoot must
			// sit under the working directory.
			var globalThemesDir = Path.GetFullPath(Path.Combine("WebRoot", "Themes"));
			var cloneDir = Path.Combine(globalThemesDir, "AMPThemes", ".git");
			// Clones into a folder named AMPThemes relative to the Themes directory, which is the
			// working directory given to git below.
			string gitCommandArgs = "clone https://github.com/CaldaNix/AMPThemes.git AMPThemes";

			// If an old version of the repository not cloned into the subdirectory exists, we delete it
			if (!File.Exists(Path.Combine(globalThemesDir, "AMPThemes", "Default", "default.css")) && Directory.Exists(Path.Combine(globalThemesDir, "AMPThemes")))
			{
				try
				{
					Directory.Delete(Path.Combine(globalThemesDir, "AMPThemes"), true);
					// The folder is recreated empty; git clone is allowed to target an existing
					// empty directory.
					Directory.CreateDirectory(Path.Combine(globalThemesDir, "AMPThemes"));
				}
				catch (Exception ex)
				{
					return ActionResult.FailureReason($"Unable to delete the existing AMPThemes directory: {ex.Message}",
						"", null);
				}
			}

			// A .git folder means a checkout already exists, so it is pulled in place with -C
			// instead of cloned again.
			if(Directory.Exists(cloneDir))
			{
				gitCommandArgs = "-C AMPThemes pull";
			}

			try
			{
				// Any non-zero exit code counts as failure; an exception while starting git gives
				// its own failure reason.
				var exitCode = await Utilities.RunUtilityAsync(
					gitPath, 
					gitCommandArgs,
					globalThemesDir
				);

				if(exitCode != 0)
				{
					return ActionResult.FailureReason($"Failed to update themes from the AMP Themes repository. Git exited with code {exitCode}.",
						"", null);
				}
			}
			catch (Exception ex)
			{
				return ActionResult.FailureReason($"Failed to run git for theme updates: {ex.Message}",
					"", null);
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// Deletes a fixed list of theme and image files that sit directly in WebRoot/Themes and
		/// WebRoot/Images. A missing folder stops that part, and a file that cannot be deleted is
		/// skipped silently.
		/// </summary>
		private static void CleanupLegacyThemes()
		{
			var themesDir = Path.GetFullPath(Path.Combine("WebRoot", "Themes"));
			if (!Directory.Exists(themesDir)) 
				return;

			string[] legacyThemes = [
				"Aura.less",
				"Aura.css",
				"default.css",
				"Frutiger-Aero-Dark.less",
				"Frutiger-Aero-Dark.css",
				"Frutiger-Aero.less",
				"Frutiger-Aero.css",
				"Phobos.less",
				"Phobos.css",
				"TenthAnniversary.less",
				"TenthAnniversary.css",
				"ToBoldlyGo.less",
				"ToBoldlyGo.css"
			];
			foreach (var theme in legacyThemes)
			{
				var path = Path.Combine(themesDir, theme);
				if (File.Exists(path))
				{
					try { File.Delete(path); } catch { }
				}
			}

			var imagesDir = Path.GetFullPath(Path.Combine("WebRoot", "Images"));
			if (!Directory.Exists(imagesDir)) 
				return;
			string[] legacyImages = [
				"AuraBlur.webp",
				"Frutiger.webp",
				"FrutigerDark.webp",
				"Phobos.webp"
			];
			foreach (var image in legacyImages)
			{
				var path = Path.Combine(imagesDir, image);
				if (File.Exists(path))
				{
					try { File.Delete(path); } catch { }
				}
			}
		}

		/// <summary>
		/// Runs the repository update, then turns each subfolder of Themes/AMPThemes into one
		/// ThemeStoreItem. A folder that fails to load is logged and skipped, so one bad info.json
		/// never empties the whole list.
		/// </summary>
		private async Task<List<ThemeStoreItem>> LoadAvailableThemes()
		{
			// A failed update is only logged; the scan below still reads whatever checkout is on
			// disk.
			var updateResult = await UpdateRepository();
			if (!updateResult.Status)
			{
				log.Warning($"Could not update AMP Themes repository: {updateResult.Reason}");
			}

			var themes = new List<ThemeStoreItem>();
			var themesDir = Path.GetFullPath(Path.Combine("WebRoot", "Themes", "AMPThemes"));
			if (!Directory.Exists(themesDir))
			{
				return themes;
			}

			// Only direct subfolders are read; each one is one theme.
			var themeDirs = Directory.GetDirectories(themesDir);
			foreach (var dir in themeDirs)
			{
				// Tests the full path, so any folder whose name ends in .git is skipped, including
				// the repository's own .git folder.
				if (dir.EndsWith(".git"))
				{
					continue;
				}

				try
				{
					var infoPath = Path.Combine(dir, "info.json");
					ThemeInfo? info;
					if (File.Exists(infoPath))
					{
						// A preview.png in the folder becomes the item's icon and only screenshot.
						var hasPreviewPng = File.Exists(Path.Combine(dir, "preview.png"));

						var jsonContent = await File.ReadAllTextAsync(infoPath);
						info = JsonConvert.DeserializeObject<ThemeInfo>(jsonContent);
						// An info.json that deserializes to null, for example one holding just
						// "null", is skipped without a warning.
						if (info == null)
						{
							continue;
						}
						// The URL uses the folder name, not the theme Name: a folder "Neon" gives
						// /theme/Neon/preview.png.
						themes.Add(new ThemeStoreItem(info, hasPreviewPng
							? $"/theme/{Path.GetFileName(dir)}/preview.png" : null));
					}
					else
					{
						// We assume this is a legacy theme without an info.json, fill in default values
						var dirName = Path.GetFileName(dir);
						// A folder without info.json is listed under its folder name with the
						// Untagged tag, so it shows in the Untagged category.
						info = new ThemeInfo
						{
							Name = dirName,
							Description = string.Empty,
							Version = "1.0",
							Author = string.Empty,
							URL = string.Empty,
							Tags = ["Untagged"]
						};
						themes.Add(new ThemeStoreItem(info, null));
					}

				}
				catch (Exception ex)
				{
					// Covers read errors and JSON parse errors alike; the loop moves on to the
					// next folder.
					log.Warning($"Failed to load theme from '{Path.GetFileName(dir)}': {ex.Message}");
				}
			}

			// If we found any themes, we attempt to cleanup any legacy themes that may exist
			if(themes.Count > 0)
			{
				// Cleanup errors are logged but never stop the list being returned.
				try
				{
					CleanupLegacyThemes();
				}
				catch(Exception ex)
				{
					log.Warning($"Failed to clean up legacy themes: {ex.Message}");
				}
			}

			return themes;
		}

		public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Builds categories from the tags of the cached themes, so a tag no theme carries gets no
		/// category. Order is Official, then Contributor, then the rest alphabetically: tags
		/// {Light, Official, Dark, Contributor} give Official, Contributor, Dark, Light. Distinct
		/// uses ordinal string equality, so "dark" and "Dark" would become two categories.
		/// </summary>
		public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();

			return Task.FromResult<IEnumerable<IStoreCategory>>(availableThemesCache.Value.SelectMany(t => t.Categories).Distinct().OrderBy(c => c == "Official" ? 0 : c == "Contributor" ? 1 : 2).ThenBy(c => c)
				.Select(c => new StoreCategory()
				{
					Id = c,
					Name = c,
					Description = TagDescriptions.TryGetValue(c, out var desc) ? desc : "Themes tagged with '" + c + "'",
					IconUrl = string.Empty,
					IconName = TagIconNames.TryGetValue(c, out var iconName) ? iconName : string.Empty
				})
				);
		}

		/// <summary>
		/// Returns the themes whose tags contain categoryId exactly, with case counting, paged by
		/// PagedRecords.From.
		/// </summary>
		public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();

			return Task.FromResult(PagedRecords<IStoreEntry>.From(
				availableThemesCache.Value.Where(t => t.Categories.Contains(categoryId)).ToList(), pageSize, page));
		}

		public override Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Matches the Id exactly against the cached list; an unknown id gives null.
			return Task.FromResult<IStoreEntry?>(availableThemesCache.Value.FirstOrDefault(t => t.Id == id));
		}

		/// <summary>
		/// The cancellation check comes first, so a cancelled token raises
		/// OperationCanceledException rather than NotSupportedException.
		/// </summary>
		public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();

			throw new NotSupportedException();
		}

		public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A null or empty term throws here instead of returning every theme.
			ArgumentException.ThrowIfNullOrEmpty(searchTerm);

			// Matches the term anywhere in the name or description, ignoring case: "neo" finds a
			// theme named "Neon".
			return Task.FromResult(PagedRecords<IStoreEntry>.From(
				availableThemesCache.Value.Where(t => t.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList(), pageSize, page));
		}

		public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			throw new NotSupportedException();
		}
	}
}
