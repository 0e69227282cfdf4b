/*
 * Abstract base for stores, holding the host's application, task manager and data store, and an
 * HTTP client shared by all of them. Subclasses implement browsing, search and the install
 * operations, and the filtered variants default to their unfiltered counterparts. Install records
 * live in the data store as InstalledItem rows keyed by the concrete store's type name and the
 * entry id. The helpers here read those rows to mark entries as installed or to list them.
 */
using ModuleShared;

namespace StorePlugin
{
    /// <summary>
    /// Base of every store: the host's services, the shared HTTP client and the install records kept in the data store.
    /// </summary>
    public abstract class StoreBase
    {
        #region Fields

        protected const string UserAgent = "AMP-StorePlugin/1.0";

        /// <summary>
        /// One static client serves every store instance, so each request carries the same
        /// User-Agent header and connections are pooled across stores.
        /// </summary>
        protected static readonly HttpClient HttpClient = new() { DefaultRequestHeaders = { { "User-Agent", UserAgent } } };

        protected readonly IApplicationWrapper App;
        protected readonly IRunningTasksManager RunningTasks;
        protected readonly IDataStoreProvider datastore;

        /// <summary>
        /// Raised by subclasses around an install; PaperHangarStore invokes them inside the install
        /// task, before downloading and after a successful install.
        /// </summary>
        public EventHandler<EventArgs<IStoreEntry>>? BeforeInstallEntry;
        public EventHandler<EventArgs<IStoreEntry>>? AfterInstallEntry;

        #endregion

        #region Constructors

        protected StoreBase(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            App = app;
            RunningTasks = tasks;
            this.datastore = datastore;
        }

        #endregion

        #region Properties

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string LogoUrl { get; }

        public virtual string BrandColor1 => "#333";
        public virtual string BrandColor2 => "#111";
        public virtual string BrandColor3 => "#fff";

        /// <summary>
        /// Capability flags default to off, so a store only offers install, uninstall, update or
        /// enable/disable when it overrides them.
        /// </summary>
        public virtual bool CanInstall => false;
        public virtual bool CanUninstall => false;
        public virtual bool CanUpdate => false;
        public virtual bool CanEnableDisable => false;

        public virtual bool Unavailable => false;

        #endregion

        #region Store Operations

        public virtual Task InitAsync() => Task.CompletedTask;

        public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public abstract Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default);

        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId,
            string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        /// <summary>
        /// The default passes the call on without the filters, so a store that does not override
        /// this one or its search and install siblings behaves as if no filters were given.
        /// </summary>
        public virtual Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType,
            string categoryId, string categoryType, Dictionary<string, string>? filters,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
            => GetEntriesForCategory(entryType, categoryId, categoryType, page, pageSize, cancellationToken);

        public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);

        public virtual Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm,
            Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
            => Search(entryType, searchTerm, page, pageSize, cancellationToken);

        public abstract Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default);

        public virtual Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters,
            CancellationToken cancellationToken = default)
            => InstallEntry(id, cancellationToken);

        public abstract Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default);

        public abstract Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default);

        public virtual IEnumerable<string> GetSupportedFilterKeys() => [];

        public virtual Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey) =>
            Task.FromResult<IEnumerable<string>>([]);

        #endregion

        #region Installed Entries

        /// <summary>
        /// Matches on GetType().Name, so the StoreName written when installing must equal the
        /// concrete class name, as PaperHangarStore does with nameof.
        /// </summary>
        protected InstalledItem? FindInstalledItem(string id) =>
            datastore.Get<InstalledItem>().FirstOrDefault(i => i.StoreName == GetType().Name && i.EntryId == id);

        /// <summary>
        /// When no record exists the entry is marked not installed, with an empty version, no date,
        /// and Disabled and AutoUpdate false.
        /// </summary>
        protected void PopulateInstallInfo(IStoreEntry entry)
        {
            InstalledItem? installed = FindInstalledItem(entry.Id);
            entry.IsInstalled = installed != null;
            entry.InstalledVersion = installed?.InstalledVersion ?? string.Empty;
            entry.InstalledDate = installed?.InstalledOn;
            entry.Disabled = installed?.Disabled ?? false;
            entry.AutoUpdate = installed?.AutoUpdate ?? false;
        }

        /// <summary>
        /// Fetches each of this store's installed entries one by one through GetEntry, dropping any
        /// that come back null, and only then pages the collected list, so every record costs one
        /// lookup whatever page is asked for.
        /// </summary>
        protected async Task<PagedRecords<IStoreEntry>> GetInstalledEntries(int page, int pageSize,
            CancellationToken cancellationToken = default)
        {
            List<IStoreEntry> entries = [];
            foreach (InstalledItem installed in datastore.Get<InstalledItem>().Where(i => i.StoreName == GetType().Name))
            {
                if (await GetEntry(installed.EntryId, cancellationToken) is IStoreEntry entry)
                    entries.Add(entry);
            }

            return PagedRecords<IStoreEntry>.From(entries, pageSize, page);
        }

        #endregion
    }
}
