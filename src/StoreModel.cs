using System;
using System.Collections.Generic;
using System.Linq;

namespace StorePlugin
{
	/// <summary>
	/// What the UI shows of a store.
	/// </summary>
	public interface IStoreInfo
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string LogoUrl { get; }
		string BrandColor1 { get; }
		string BrandColor2 { get; }
		string BrandColor3 { get; }
		bool Unavailable { get; }
		string UnavailableReason { get; }
		bool CanInstall { get; }
		bool CanUninstall { get; }
		bool CanUpdate { get; }
		bool CanEnableDisable { get; }
		bool HasPaidEntries { get; }
		bool CanPreview { get; }
	}

	public interface IStoreEntry
	{
		string Id { get; }
		string? Slug { get; }
		string Name { get; }
		string? Description { get; }
		string? Version { get; }
		string AuthorName { get; }
		string AuthorId { get; }
		string[]? Tags { get; }
		string[]? Categories { get; }
		string[]? Dependencies { get; }
		string[]? Provides { get; }
		int DownloadCount { get; }
		string? DownloadUrl { get; }
		string? SourceUrl { get; }
		string? IconUrl { get; }
		string? DiscussionUrl { get; }
		string[]? ScreenshotUrls { get; }
		int? RatingStars { get; }
		int? RatingCount { get; }
		long? SizeBytes { get; }
		bool IsInstalled { get; set; }
		string? InstalledVersion { get; set; }
		DateTime? InstalledDate { get; set; }
		bool Disabled { get; set; }
		bool AutoUpdate { get; set; }

		/// <summary>
		/// Installed, and the store's version is not the one installed.
		/// </summary>
		bool UpdateAvailable => IsInstalled && Version != InstalledVersion;
	}

	public interface IStoreCategory
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string Type { get; }
		string IconUrl { get; }
		string IconName { get; }
		string IconSvg { get; }
	}

	public class StoreCategory : IStoreCategory
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		public string Type { get; set; } = "";
		public string IconUrl { get; set; } = "";
		public string IconName { get; set; } = "";
		public string IconSvg { get; set; } = "";
	}

	/// <summary>
	/// A category as handed to the UI, copied from whatever category type a store reads.
	/// </summary>
	public class StoreCategoryVM : StoreCategory
	{
		public static StoreCategoryVM CreateFrom(IStoreCategory category) => new()
		{
			Id = category.Id,
			Name = category.Name,
			Description = category.Description,
			Type = category.Type,
			IconUrl = category.IconUrl,
			IconName = category.IconName,
			IconSvg = category.IconSvg
		};
	}

	/// <summary>
	/// The kind of entry asked for; stores that offer one kind ignore it.
	/// </summary>
	public interface IStoreEntryType { }

	public sealed class EmptyStoreEntryType : IStoreEntryType
	{
		public static readonly EmptyStoreEntryType Instance = new();
	}

	/// <summary>
	/// One page of records; Page is 0-based.
	/// </summary>
	public class PagedRecords<T>(long totalCount, int page, int pageSize, IEnumerable<T> records)
	{
		public long TotalCount => totalCount;
		public int Page => page;
		public int PageSize => pageSize;
		public IEnumerable<T> Records => records;

		public static PagedRecords<T> Empty => new(0, 0, 0, []);

		/// <summary>
		/// Slices one page out of all the records in memory.
		/// </summary>
		public static PagedRecords<T> From(IEnumerable<T> all, int pageSize, int page)
		{
			var list = all.ToList();
			return new PagedRecords<T>(list.Count, page, pageSize, list.Skip(page * pageSize).Take(pageSize).ToList());
		}
	}

	/// <summary>
	/// The record of one installed entry, keyed by EntryId and StoreName (the store's Id).
	/// EntryInstalledFiles are relative to the store's folder.
	/// </summary>
	public class InstalledItem
	{
		public string EntryId { get; set; } = "";
		public string StoreName { get; set; } = "";
		public DateTime InstalledOn { get; set; }
		public string? InstalledVersion { get; set; }
		public List<string> EntryInstalledFiles { get; set; } = new();
		public Dictionary<string, string>? Filters { get; set; }
		public bool Disabled { get; set; }
		public bool AutoUpdate { get; set; }
	}

	/// <summary>
	/// Registered as a feature, so other plug-ins can list stores and add their own.
	/// </summary>
	public interface IStoreRepository
	{
		IEnumerable<StoreBase> GetStores();
		void RegisterStore(StoreBase store);
		Task RegisterStore(Type storeType);
		Task RegisterStore<T>() where T : StoreBase, new();
	}
}
