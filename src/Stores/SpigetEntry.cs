/*
 * Constructs a SpigetEntry that keeps the given SpigetResource in res.
 */
namespace StorePlugin.Stores
{
	internal partial class SpigetEntry
	{
		public SpigetEntry(SpigetResource res)
		{
			this.res = res;
		}
	}
}
