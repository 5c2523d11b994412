// PLACEHOLDER: to be replaced by the real store.
using ModuleShared;

namespace StorePlugin.Stores
{
	internal class SteamWorkshopStore : StoreBase
	{
		public SteamWorkshopStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
			: base(app, tasks, datastore) { }

		public override string Name => "SteamWorkshopStore";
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
}
