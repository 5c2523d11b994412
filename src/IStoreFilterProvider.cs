using System.Collections.Generic;
using System.Threading.Tasks;

namespace StorePlugin
{
	/// <summary>
	/// Interface for stores that support custom filtering options (e.g., game version, server type)
	/// </summary>
	public interface IStoreFilterProvider
	{
		/// <summary>
		/// Gets the list of filter keys that this store supports
		/// </summary>
		/// <returns>Collection of filter keys (e.g., "GameVersion", "ServerType")</returns>
		IEnumerable<string> GetSupportedFilterKeys();

		/// <summary>
		/// Gets available values for a specific filter key
		/// </summary>
		/// <param name="filterKey">The filter key to get values for</param>
		/// <returns>Collection of available filter values</returns>
		Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

		/// <summary>
		/// Gets available values for a specific filter key with awareness of current filters
		/// </summary>
		/// <param name="filterKey">The filter key to get values for</param>
		/// <param name="currentFilters">Currently selected filters</param>
		/// <returns>Collection of available filter values</returns>
		Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
		{
			// Default implementation just calls the basic method
			return GetAvailableFilterValues(filterKey);
		}
	}
}
