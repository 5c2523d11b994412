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
