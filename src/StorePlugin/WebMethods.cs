/*
 * Web-callable methods that look up a store by key and forward each call to it, returning results
 * as objects so that failures come back as ActionResult values instead of exceptions. Filters sent
 * with a call are saved per store in the settings and replayed on later calls without filters.
 * Installs may first stop the application, depending on a setting. UpdateEverything reinstalls
 * out-of-date entries across stores inside one running task.
 */
using ModuleShared;

namespace StorePlugin
{
    /// <summary>
    /// The plug-in's web API that the host's page calls: every store job, by the store's key in the active stores.
    /// </summary>
    public class WebMethods : WebMethodsBase
    {
        private readonly Dictionary<string, StoreBase> stores;
        private readonly Settings settings;
        private readonly IApplicationWrapper app;
        private readonly IRunningTasksManager tasks;
        private readonly IDataStoreProvider datastore;

        public WebMethods(Dictionary<string, StoreBase> stores, Settings settings, IApplicationWrapper app,
            IRunningTasksManager tasks, IDataStoreProvider datastore)
        {
            this.stores = stores;
            this.settings = settings;
            this.app = app;
            this.tasks = tasks;
            this.datastore = datastore;
        }

        #region Helpers

        /// <summary>
        /// An unknown key yields a completed failure result, and no store method is called.
        /// </summary>
        private Task<object> WithStore(string storeKey, Func<StoreBase, Task<object>> job) =>
            stores.TryGetValue(storeKey, out StoreBase? store)
                ? job(store)
                : Task.FromResult<object>(ActionResult.FailureReason($"Unknown store {storeKey}."));

        /// <summary>Saves the filters passed with a call as the store's selections; without any, the saved ones are used.</summary>
        private Dictionary<string, string> Filters(string storeKey, Dictionary<string, string>? filters)
        {
            // A non-empty set replaces the store's whole saved selection: sending
            // Platform=VELOCITY after Platform=PAPER, Version=1.20 drops the saved Version. An
            // empty or null set changes nothing, and the saved selection, or an empty dictionary,
            // is returned.
            if (filters is { Count: > 0 })
                settings.Stores.StoreFilterSelections[storeKey] = new() { Selected = filters };

            return settings.Stores.StoreFilterSelections.GetValueOrDefault(storeKey)?.Selected ?? [];
        }

        #endregion

        #region Stores

        /// <summary>
        /// One anonymous object per store, carrying its key, display data, capability flags and
        /// supported filter keys.
        /// </summary>
        public IEnumerable<object> GetStores() => stores.Select(s => new
        {
            s.Key,
            s.Value.Name,
            s.Value.Description,
            s.Value.LogoUrl,
            s.Value.BrandColor1,
            s.Value.BrandColor2,
            s.Value.BrandColor3,
            s.Value.CanInstall,
            s.Value.CanUninstall,
            s.Value.CanUpdate,
            s.Value.CanEnableDisable,
            s.Value.Unavailable,
            FilterKeys = s.Value.GetSupportedFilterKeys(),
        });

        public Task<object> GetCategories(string storeKey) =>
            WithStore(storeKey, async store => await store.GetCategories(EmptyStoreEntryType.Instance));

        /// <summary>
        /// Stores that implement IStoreFilterProvider get the effective filters, so their values
        /// can depend on the other selections; other stores get only the key.
        /// </summary>
        public Task<object> GetFilterValues(string storeKey, string filterKey, Dictionary<string, string>? filters = null) =>
            WithStore(storeKey, async store => store is IStoreFilterProvider provider
                ? await provider.GetAvailableFilterValues(filterKey, Filters(storeKey, filters))
                : await store.GetAvailableFilterValues(filterKey));

        #endregion

        #region Entries

        /// <summary>
        /// No page size is passed, so the store's default applies; page 0 is the first page.
        /// </summary>
        public Task<object> GetEntries(string storeKey, string categoryId, int page = 0, Dictionary<string, string>? filters = null) =>
            WithStore(storeKey, async store => await store.GetEntriesForCategoryWithFilters(
                EmptyStoreEntryType.Instance, categoryId, "", Filters(storeKey, filters), page));

        public Task<object> Search(string storeKey, string searchTerm, int page = 0, Dictionary<string, string>? filters = null) =>
            WithStore(storeKey, async store => await store.SearchWithFilters(
                EmptyStoreEntryType.Instance, searchTerm, Filters(storeKey, filters), page));

        /// <summary>
        /// A null entry becomes a failure result naming the id and the store key.
        /// </summary>
        public Task<object> GetEntry(string storeKey, string id) =>
            WithStore(storeKey, async store =>
                await store.GetEntry(id) as object ?? ActionResult.FailureReason($"No entry {id} found in {storeKey}."));

        #endregion

        #region Install / Delete / Enable

        public Task<object> InstallEntry(string storeKey, string id, Dictionary<string, string>? filters = null) =>
            WithStore(storeKey, async store =>
            {
                // Stops the application only when the setting asks for it and the application is
                // Ready, and this happens before the install call.
                if (settings.Stores.ShutdownAppBeforeInstall && app.State == ApplicationState.Ready)
                    app.Stop();

                return await store.InstallEntryWithFilters(id, Filters(storeKey, filters));
            });

        public Task<object> DeleteEntry(string storeKey, string id) =>
            WithStore(storeKey, async store => await store.DeleteEntry(id));

        public Task<object> SetEntryDisabled(string storeKey, string id, bool disabled) =>
            WithStore(storeKey, async store =>
            {
                Task setting = store.SetEntryDisabled(id, disabled);
                await setting;
                // Hangar's not-installed path returns a Task<ActionResult>, whose failure is
                // passed on; any other completed task counts as success.
                return setting is Task<ActionResult> result ? result.Result : ActionResult.Success;
            });

        /// <summary>Reinstalls every installed entry that has an update, with its store's saved filters.</summary>
        public Task<RunningTask> UpdateEverything() =>
            Task.FromResult(tasks.CreateTask("Updating all store entries...").RunAsync(async task =>
            {
                // Works through every install record in turn, checking and installing one entry at
                // a time.
                foreach (InstalledItem installed in datastore.Get<InstalledItem>())
                {
                    // Finds the store whose class name matches the record; with no match the
                    // default pair has a null store, and the record is skipped.
                    var (storeKey, store) = stores.FirstOrDefault(s => s.Value.GetType().Name == installed.StoreName);
                    // Only entries reporting UpdateAvailable are reinstalled, with the store's
                    // saved filters, since null filters leave the saved selection unchanged.
                    if (store != null && await store.GetEntry(installed.EntryId) is IStoreEntry { UpdateAvailable: true })
                        await store.InstallEntryWithFilters(installed.EntryId, Filters(storeKey, null));
                }

                task.End(TaskState.Completed, "");
            }));

        #endregion
    }
}
