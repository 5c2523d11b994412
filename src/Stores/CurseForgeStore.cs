using System;
using System.Buffers.Text;
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin.Stores;

#region CurseForge API DTOs

// Used for single entry requests
internal sealed class CurseForgeDataResponse<T>
{
	[JsonProperty("data")]
	public T Data { get; set; }
}

/// <summary>
/// Envelope for list requests: items sit under "data" and paging details under "pagination". Both
/// default to empty objects, so missing fields give no items rather than null.
/// </summary>
internal sealed class CurseForgePagedResponse<T>
{
	[JsonProperty("data")]
	public List<T> Data { get; set; } = [];

	[JsonProperty("pagination")]
	public CurseForgePagination Pagination { get; set; } = new();
}

internal sealed class CurseForgePagination
{
	[JsonProperty("index")]
	public int Index { get; set; }

	[JsonProperty("pageSize")]
	public int PageSize { get; set; }

	[JsonProperty("resultCount")]
	public int ResultCount { get; set; }

	[JsonProperty("totalCount")]
	public long TotalCount { get; set; }
}
#endregion

// PLACEHOLDER-START
internal class CurseForgeStore : StoreBase
{
	public CurseForgeStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
		: base(app, tasks, datastore) { }

	public override string Name => "CurseForgeStore";
	public override string Description => "";
	public override string LogoUrl => "";
	public override string BrandColor1 => "";
	public override string BrandColor2 => "";
	public override string BrandColor3 => "";
	public override bool Unavailable => true;
	public override bool CanInstall => true;
	public override bool CanUninstall => true;
	public override bool CanUpdate => true;
	public override bool CanEnableDisable => true;
	public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task<IStoreEntry> GetEntry(string id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
	public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
// PLACEHOLDER-END
