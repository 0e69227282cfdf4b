/*
 * Store backed by the Hangar web API for Paper, Waterfall and Velocity server plug-ins. Browsing
 * and search build a projects query, and each project found gets a second request for a version on
 * the current platform before it becomes an entry marked with its install state. The platform
 * chosen by a filter is remembered in _platform and reused by calls that bring no filters, such as
 * GetEntry. Installing downloads the jar into plugins/ inside a running task and records it in the
 * data store, and disabling moves the recorded files to plugins.disabled/ and back.
 */
using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Newtonsoft.Json;

using ModuleShared;

namespace StorePlugin.Stores
{
    /// <summary>One entry of Hangar's platform list: the platform and the game versions it supports.</summary>
    internal class HangarPlatform
    {
        /// <summary>
        /// Platform identifier as the platform list gives it; compared with the upper-case platform
        /// name when listing versions.
        /// </summary>
        [JsonProperty("enumName")]
        public string EnumName { get; set; } = "";

        [JsonProperty("platformVersions")]
        public List<HangarPlatformVersion> PlatformVersions { get; set; } = [];
    }

    internal class PaperHangarStore : StoreBase, IStoreFilterProvider
    {
        #region Constants

        /// <summary>Hangar API base URL.</summary>
        private static readonly string ApiBase = "https://hangar.papermc.io/api/v1";
        /// <summary>
        /// Endpoint returning every platform with its game versions, read only to offer the Version
        /// filter values.
        /// </summary>
        private static readonly string PlatformsUrl = "https://hangar.papermc.io/api/internal/data/platforms";

        /// <summary>
        /// Plug-ins are placed in plugins/ relative to the server application directory,
        /// and moved to plugins.disabled/ while disabled.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";

        private const string DefaultPlatform = "PAPER";
        /// <summary>
        /// Accepted Platform filter values; GetPlatform ignores any other value.
        /// </summary>
        private static readonly string[] Platforms = [DefaultPlatform, "WATERFALL", "VELOCITY"];
        private static readonly string[] SupportedFilterKeys = ["Platform", "Version"];

        /// <summary>
        /// Category id of the Installed meta category, which is answered from the data store
        /// instead of from Hangar.
        /// </summary>
        private const string InstalledMetaCategory = "__INSTALLED__";

        /// <summary>Meta categories whose ids are Hangar sort orders.</summary>
        private static readonly (string Name, string Id, string Icon)[] SortCategories =
        [
            ("Most Downloaded", "-downloads", "download"),
            ("Most Starred", "-stars", "star"),
            ("Recently Updated", "-updated", "update"),
            ("Newest", "-newest", "schedule"),
        ];

        /// <summary>
        /// Hangar category ids; GetCategories title-cases them for display, so world_management
        /// shows as World Management.
        /// </summary>
        private static readonly string[] HangarCategories =
            ["admin_tools", "chat", "dev_tools", "economy", "gameplay", "misc", "protection", "world_management"];

        #endregion

        #region Fields

        /// <summary>
        /// Shared by every call on this store instance, so a Platform filter chosen in one call
        /// still applies to later calls that come without filters.
        /// </summary>
        private string _platform = DefaultPlatform;

        #endregion

        #region Constructors

        public PaperHangarStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
            : base(app, tasks, datastore) { }

        #endregion

        #region Properties

        public override string Name => "Hangar";
        public override string Description => "Hangar is PaperMC's plug-in repository for Paper, Waterfall and Velocity servers.";
        public override string LogoUrl => "https://hangar.papermc.io/favicon.svg";

        public override string BrandColor1 => "#004EE9";
        public override string BrandColor2 => "#11151C";

        public override bool CanInstall => true;
        public override bool CanUninstall => true;
        public override bool CanUpdate => true;
        public override bool CanEnableDisable => true;

        #endregion

        #region Helpers

        /// <summary>The platform of the filters, kept for the calls that come without filters.</summary>
        private string GetPlatform(Dictionary<string, string>? filters)
        {
            // Case-insensitive: "velocity" is stored as VELOCITY, while an unknown or missing
            // value leaves the previous platform in place.
            if (filters?.TryGetValue("Platform", out string? platform) == true && Platforms.Contains(platform.ToUpperInvariant()))
                _platform = platform.ToUpperInvariant();
            return _platform;
        }

        private static async Task<T?> GetJson<T>(string url, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await HttpClient.GetAsync(url, cancellationToken);
            // Any non-success status yields default (null), which callers treat as not found or as
            // an empty result.
            if (!response.IsSuccessStatusCode)
                return default;

            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cancellationToken));
        }

        /// <summary>Makes the entry of a project with its newest version for the platform.</summary>
        private async Task<PaperHangarEntry> BuildEntry(HangarProject project, string platform, CancellationToken cancellationToken)
        {
            // limit=1 asks for a single version; when none exists for the platform VersionInfo
            // stays null and the entry cannot be installed.
            HangarResult<HangarVersion>? versions = await GetJson<HangarResult<HangarVersion>>(
                $"{ApiBase}/projects/{project.ProjectKey}/versions?platform={platform}&limit=1&offset=0", cancellationToken);

            PaperHangarEntry entry = new() { Project = project, VersionInfo = versions?.Result.FirstOrDefault(), SelectedPlatform = platform };
            PopulateInstallInfo(entry);
            return entry;
        }

        private async Task<PagedRecords<IStoreEntry>> QueryProjects(string query, Dictionary<string, string>? filters,
            int page, int pageSize, CancellationToken cancellationToken)
        {
            string platform = GetPlatform(filters);
            // The offset is counted in items: page 2 with a page size of 50 asks from offset 100.
            string url = $"{ApiBase}/projects?{query}&platform={platform}&limit={pageSize}&offset={page * pageSize}";
            // A blank Version filter adds nothing, leaving the query unrestricted by game version.
            if (filters?.TryGetValue("Version", out string? version) == true && !string.IsNullOrWhiteSpace(version))
                url += $"&version={Uri.EscapeDataString(version)}";

            HangarResult<HangarProject>? result = await GetJson<HangarResult<HangarProject>>(url, cancellationToken);
            if (result == null)
                return PagedRecords<IStoreEntry>.Empty;

            // Builds all entries concurrently, one version request per project, while the count
            // from the pagination block sets the record total.
            PaperHangarEntry[] entries = await Task.WhenAll(result.Result.Select(p => BuildEntry(p, platform, cancellationToken)));
            return new PagedRecords<IStoreEntry>(result.Pagination.Count, page, pageSize, entries);
        }

        /// <summary>
        /// Only a record's file name is kept and the folder comes from the disabled flag, so
        /// plugins/Foo.jar resolves to plugins.disabled/Foo.jar while disabled.
        /// </summary>
        private string PathOf(string installedFile, bool disabled) =>
            Path.Combine(App.BaseDirectory, disabled ? DisabledPluginsDir : PluginsDir, Path.GetFileName(installedFile));

        private void DeleteFiles(InstalledItem installed)
        {
            // Deletes from the folder matching the record's current disabled state; a record with
            // no file list deletes nothing.
            foreach (string file in installed.EntryInstalledFiles ?? [])
                File.Delete(PathOf(file, installed.Disabled));
        }

        #endregion

        #region Categories

        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Categories come in a fixed order: the four sort orders, then Installed, then the
            // Hangar categories, and the categoryType tells them apart as sort, empty or category.
            TextInfo text = CultureInfo.InvariantCulture.TextInfo;
            return Task.FromResult<IEnumerable<IStoreCategory>>(
            [
                .. SortCategories.Select(c => new StoreCategoryVM(c.Name, c.Id, "sort", c.Icon)),
                new StoreCategoryVM("Installed", InstalledMetaCategory, "", "hard_drive_2", "", "", "Plug-ins installed on this server"),
                .. HangarCategories.Select(c => new StoreCategoryVM(text.ToTitleCase(c.Replace('_', ' ')), c, "category", "category")),
            ]);
        }

        #endregion

        #region Entry Retrieval

        public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
        {
            HangarProject? project = await GetJson<HangarProject>($"{ApiBase}/projects/{id}", cancellationToken);
            // Uses the remembered platform, so the version shown depends on the last valid
            // Platform filter applied to this store.
            return project == null ? null : await BuildEntry(project, _platform, cancellationToken);
        }

        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId,
            string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
            => GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType,
            string categoryId, string categoryType, Dictionary<string, string>? filters,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            if (categoryId == InstalledMetaCategory)
            {
                // Called only for its side effect of storing the filter's platform, since
                // GetInstalledEntries builds each entry through GetEntry with _platform.
                GetPlatform(filters);
                return await GetInstalledEntries(page, pageSize, cancellationToken);
            }

            // Sort ids go straight into sort, and any other id is a category browsed by downloads,
            // so chat gives sort=-downloads&category=chat.
            string query = SortCategories.Any(c => c.Id == categoryId)
                ? $"sort={categoryId}"
                : $"sort=-downloads&category={Uri.EscapeDataString(categoryId)}";
            return await QueryProjects(query, filters, page, pageSize, cancellationToken);
        }

        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm,
            int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
            => SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);

        public override Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm,
            Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
            => QueryProjects($"query={Uri.EscapeDataString(searchTerm)}", filters, page, pageSize, cancellationToken);

        #endregion

        #region Install / Update

        public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
            => InstallEntryWithFilters(id, null, cancellationToken);

        public override async Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters,
            CancellationToken cancellationToken = default)
        {
            // Stores the filter's platform first so GetEntry looks up a version for it; a project
            // with no version for that platform fails before any task is created.
            GetPlatform(filters);
            if (await GetEntry(id, cancellationToken) is not PaperHangarEntry { VersionInfo: not null } entry)
                return RunningTask.FailureReason($"No Hangar version of {id} found for {_platform}.");

            // The task title says Updating when a record for the entry already exists, and
            // Installing otherwise.
            RunningTask task = RunningTasks.CreateTask(entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...");
            return task.RunAsync(async task =>
            {
                BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                ActionResult result = await InstallPlugin(entry, task);
                if (!result.Status)
                {
                    // A failed install ends the task in the error state and skips
                    // AfterInstallEntry.
                    task.End(TaskState.Error, $"Failed to install {entry.Name}: {result.Reason}");
                    return;
                }

                AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                task.End(TaskState.Completed, "");
            });
        }

        /// <summary>Downloads the version's file into plugins/, replacing the file and record of an earlier version.</summary>
        private async Task<ActionResult> InstallPlugin(PaperHangarEntry entry, RunningTask task)
        {
            // An empty download URL means the file is hosted elsewhere, so nothing is fetched.
            if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
                return ActionResult.FailureReason($"{entry.Name} is only offered on an external site. Please install it manually.");

            // Takes the file name Hangar gives for the selected platform, keeping only its last
            // path part; with none, the entry name with NonNameCharPlusRegex matches replaced by
            // underscores, plus .jar, is used.
            string fname = Path.GetFileName(entry.VersionInfo?.Downloads.GetValueOrDefault(entry.SelectedPlatform!)?.FileInfo.Name ?? "");
            if (string.IsNullOrWhiteSpace(fname))
                fname = $"{NonNameCharPlusRegex.Instance.Replace(entry.Name, "_")}.jar";

            // Downloading to a unique temp file first means a failed download leaves the earlier
            // version's files and record untouched.
            string tempPath = Path.Combine(Path.GetTempPath(), $"hangar_{Guid.NewGuid()}.jar");
            if (!await Utilities.DownloadFileWithProgressAsync(entry.DownloadUrl, tempPath, task, userAgent: UserAgent))
                return ActionResult.FailureReason($"Failed to download {entry.Name}.");

            // Only after a successful download are the previous version's files and record
            // removed, from whichever folder its disabled state put them in.
            if (FindInstalledItem(entry.Id) is InstalledItem previous)
            {
                DeleteFiles(previous);
                datastore.Delete(previous);
            }

            Directory.CreateDirectory(Path.Combine(App.BaseDirectory, PluginsDir));
            // Overwrites any file of the same name; the new file is placed in plugins/ whatever
            // the previous record's disabled state was.
            File.Move(tempPath, PathOf(fname, false), true);

            // StoreName must be the class name for FindInstalledItem to find the record, and the
            // file is recorded relative to the server directory.
            datastore.Add(new InstalledItem
            {
                EntryId = entry.Id,
                StoreName = nameof(PaperHangarStore),
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = [Path.Combine(PluginsDir, fname)]
            });
            return ActionResult.Success;
        }

        #endregion

        #region Delete

        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
        {
            // Unknown ids give a failure result instead of an exception.
            if (FindInstalledItem(id) is not InstalledItem installed)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            DeleteFiles(installed);
            datastore.Delete(installed);
            return Task.FromResult(ActionResult.Success);
        }

        #endregion

        #region Enable / Disable

        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
        {
            // Returns a Task<ActionResult> here while the other paths return a plain Task;
            // WebMethods.SetEntryDisabled checks for that type to pass the failure on.
            if (FindInstalledItem(id) is not InstalledItem installed)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            // Already in the requested state, so no files move and the record is not rewritten.
            if (installed.Disabled == disabled)
                return Task.CompletedTask;

            Directory.CreateDirectory(Path.Combine(App.BaseDirectory, disabled ? DisabledPluginsDir : PluginsDir));
            foreach (string file in installed.EntryInstalledFiles ?? [])
            {
                // Only files present in the source folder are moved, overwriting any copy already
                // in the target, so a record whose file is gone still flips its state.
                if (File.Exists(PathOf(file, !disabled)))
                    File.Move(PathOf(file, !disabled), PathOf(file, disabled), true);
            }

            installed.Disabled = disabled;
            datastore.Update(installed);
            return Task.CompletedTask;
        }

        #endregion

        #region Filters

        public override IEnumerable<string> GetSupportedFilterKeys() => SupportedFilterKeys;

        public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey) =>
            GetAvailableFilterValues(filterKey, []);

        /// <summary>The Version values follow the selected Platform (PAPER when none is selected).</summary>
        public async Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
        {
            if (filterKey == "Platform")
                return Platforms;
            if (filterKey != "Version")
                return [];

            // Reads the platform straight from currentFilters, unlike GetPlatform, so it neither
            // validates the value nor changes _platform, and an unknown platform yields no
            // versions.
            string platform = currentFilters.GetValueOrDefault("Platform")?.ToUpperInvariant() ?? DefaultPlatform;
            List<HangarPlatform>? platforms = await GetJson<List<HangarPlatform>>(PlatformsUrl, default);
            // Lists each game version followed by its sub-versions and drops repeats, keeping the
            // order of first occurrence.
            return platforms?.FirstOrDefault(p => p.EnumName == platform)?.PlatformVersions
                .SelectMany(v => v.SubVersions.Prepend(v.Version)).Distinct().ToList() ?? [];
        }

        #endregion
    }
}
