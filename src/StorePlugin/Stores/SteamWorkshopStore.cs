/*
 * Adapts Steam Workshop items to the plugin's store model. Category browsing and searches become
 * Steam Web API QueryFiles requests, single lookups use GetDetails, and every result is wrapped as
 * a SteamWorkshopEntry in a 15-minute in-memory cache. Each remote call needs an API key, taken
 * from the request filters (and saved to the datastore when it changes) or from the stored config.
 * Listings also need an app id from the Game filter. Installing downloads the item's direct file
 * URL to a temp file, unpacks zips or moves other files under workshop_content/{id}, and records
 * their base-relative paths in an InstalledItem. Enable, disable and delete later rebuild file
 * locations from that record, moving files between the enabled and disabled trees or removing
 * them.
 */
#nullable enable

using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

using ModuleShared;

namespace StorePlugin.Stores
{
    internal partial class SteamWorkshopStore : StoreBase, IStoreFilterProvider
    {
        #region Constants

        /// <summary>Steam Web API base URL.</summary>
        private static readonly string ApiBase = "https://api.steampowered.com";

        /// <summary>
        /// Maps well-known Workshop game names to their Steam appIds.
        /// Used for the Game filter dropdown.
        /// </summary>
        private static readonly Dictionary<string, uint> PopularWorkshopGames = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Arma 3", 107410 },
            { "Cities: Skylines", 255710 },
            { "Civilization VI", 289070 },
            { "Crusader Kings III", 1158310 },
            { "Don't Starve Together", 322330 },
            { "Europa Universalis IV", 236850 },
            { "Garry's Mod", 4000 },
            { "Hearts of Iron IV", 394360 },
            { "Kenshi", 233860 },
            { "Kerbal Space Program", 220200 },
            { "Mount & Blade II: Bannerlord", 261550 },
            { "Oxygen Not Included", 457140 },
            { "Prison Architect", 233450 },
            { "RimWorld", 294100 },
            { "Skyrim Special Edition", 489830 },
            { "Space Engineers", 244850 },
            { "Stardew Valley", 413150 },
            { "Stellaris", 281990 },
            { "Team Fortress 2", 440 },
            { "Total War: Warhammer III", 1142710 },
        };

        /// <summary>
        /// Download root relative to the server application directory.
        /// Items are placed in workshop_content/{publishedFileId}/.
        /// </summary>
        private const string WorkshopDir = "workshop_content";
        /// <summary>
        /// A parallel tree with the same {id}/relative layout as WorkshopDir. SetEntryDisabled
        /// moves an item's files here, and DeleteEntry looks here when the installed record is
        /// flagged disabled.
        /// </summary>
        private const string DisabledWorkshopDir = "workshop_content.disabled";

        /// <summary>
        /// These names must match the keys GetApiKey and GetAppId read from filter dictionaries, or
        /// filter values supplied by the caller are ignored.
        /// </summary>
        private static readonly string[] SupportedFilterKeys = ["ApiKey", "Game"];

        // Steam QueryFiles query types (subset)
        private const int QueryTypeLatest = 1;   // RankedByPublicationDate
        /// <summary>
        /// Used only by SearchWithFilters, so text searches are ranked by votes no matter which
        /// category the caller is browsing.
        /// </summary>
        private const int QueryTypeVote = 0;   // RankedByVote
        /// <summary>
        /// Also the fallback for any category id that the switch in
        /// GetEntriesForCategoryWithFilters does not recognise.
        /// </summary>
        private const int QueryTypeSubscriptions = 12;  // RankedByTotalUniqueSubscriptions
        private const int QueryTypeTrend = 3;   // RankedByTrend (24h)

        // Meta category IDs that are not real Steam tags
        private const string PopularMetaCategory = "__POPULAR__";
        /// <summary>
        /// The Installed category is answered from local install records with no API call. The
        /// other three meta ids map to Steam query types.
        /// </summary>
        private const string InstalledMetaCategory = "__INSTALLED__";
        private const string TrendingMetaCategory = "__TRENDING__";
        private const string LatestMetaCategory = "__LATEST__";

        #endregion

        #region Fields

        /// <summary>
        /// Keyed by published file id and filled by both FetchEntryDetails and QueryWorkshopFiles.
        /// An item seen in a listing is therefore returned by GetEntry without another request for
        /// up to 15 minutes. Install info is refreshed on each cache hit because it can change
        /// while the entry is cached.
        /// </summary>
        private readonly InMemoryCache<string, SteamWorkshopEntry> EntryCache = new(TimeSpan.FromMinutes(15));

        /// <summary>
        /// Holds the persisted API key. InitAsync replaces it with the stored record, and GetApiKey
        /// overwrites its key when a filter supplies a different one.
        /// </summary>
        private SteamWorkshopConfig _config = new();
        /// <summary>
        /// Built on first use and never rebuilt, since the four meta-categories do not depend on
        /// the game or the key.
        /// </summary>
        private List<IStoreCategory>? _cachedCategories;

        #endregion

        #region Constructors

        public SteamWorkshopStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
            : base(app, tasks, datastore) { }

        #endregion

        #region Properties

        public override string Name => "Steam Workshop";
        public override string Description => "The Steam Workshop is a platform for user-generated content for games on Steam.";

        public override string LogoUrl =>
            "https://community.fastly.steamstatic.com/public/shared/images/header/logo_steam.svg";

        public override string BrandColor1 => "#3D5C8B";
        public override string BrandColor2 => "#171D25";
        public override string BrandColor3 => "#fff";

        public override bool CanInstall => true;
        public override bool CanUninstall => true;
        public override bool CanUpdate => true;
        public override bool CanEnableDisable => true;

        /// <summary>
        /// Reads only the saved config. A key supplied through filters clears this once GetApiKey
        /// has copied it into _config.
        /// </summary>
        public override bool Unavailable => string.IsNullOrWhiteSpace(_config.ApiKey);

        #endregion

        #region Initialization

        public override async Task InitAsync()
        {
            // The record type must be registered before Get is called. Any failure here is
            // swallowed, which leaves the default config in place so that base initialization
            // still runs.
            try
            {
                datastore.RegisterRecordType<SteamWorkshopConfig>();
                SteamWorkshopConfig? cfg = datastore.Get<SteamWorkshopConfig>().FirstOrDefault();
                if (cfg != null)
                    _config = cfg;
            }
            catch (Exception) { }
            await base.InitAsync();
        }

        private void SaveConfig()
        {
            try
            {
                // Keeps a single config record: an existing record is updated, otherwise one is
                // added. Errors are ignored, so a failed save does not break the request, and the
                // new key is still used from memory for this run.
                if (datastore.Get<SteamWorkshopConfig>().Any())
                    datastore.Update(_config);
                else
                    datastore.Add(_config);
            }
            catch (Exception) { }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A non-blank filter key wins over the saved key, and a missing or blank one falls back to
        /// config. Example: saved key "A" and filter key "B" changes config to "B", saves it and
        /// returns "B"; a later call without filters then also returns "B".
        /// </summary>
        private string GetApiKey(Dictionary<string, string>? filters)
        {
            if (filters?.TryGetValue("ApiKey", out string? key) == true && !string.IsNullOrWhiteSpace(key))
            {
                if (_config.ApiKey != key)
                {
                    _config.ApiKey = key;
                    SaveConfig();
                }
                return key;
            }
            return _config.ApiKey;
        }

        /// <summary>
        /// Resolves the Game filter in three steps: first a known name, matched case-insensitively;
        /// then a numeric app id; otherwise 0. Example: "rimworld" matches the table, "12345"
        /// parses to 12345, and "abc" gives 0. Callers treat 0 as no game and return an empty page.
        /// </summary>
        private static uint GetAppId(Dictionary<string, string>? filters)
        {
            if (filters?.TryGetValue("Game", out string? game) != true || string.IsNullOrWhiteSpace(game))
                return 0;
            if (PopularWorkshopGames.TryGetValue(game, out uint known))
                return known;
            return uint.TryParse(game, out uint parsed) ? parsed : 0;
        }

        #endregion

        #region Categories

        /// <summary>
        /// Entry type and paging are ignored; every call gets the same four meta-categories.
        /// </summary>
        public override Task<IEnumerable<IStoreCategory>> GetCategories(
            IStoreEntryType entryType,
            int page = 0, int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            return GetSteamCategories();
        }

        private Task<IEnumerable<IStoreCategory>> GetSteamCategories()
        {
            if (_cachedCategories == null)
            {
                _cachedCategories =
                [
                    new StoreCategoryVM("Most Subscribed", PopularMetaCategory, "", "trophy",
                        "", "", "Most subscribed Workshop items"),
                    new StoreCategoryVM("Trending", TrendingMetaCategory, "", "trending_up",
                        "", "", "Trending Workshop items"),
                    new StoreCategoryVM("Latest", LatestMetaCategory, "", "schedule",
                        "", "", "Recently published Workshop items"),
                    new StoreCategoryVM("Installed", InstalledMetaCategory, "", "hard_drive_2",
                        "", "", "Workshop items installed on this server"),
                ];
            }

            return Task.FromResult<IEnumerable<IStoreCategory>>(_cachedCategories);
        }

        #endregion

        #region Entry Retrieval

        /// <summary>
        /// A cache hit returns without any network call. A miss delegates with no filters, so only
        /// the saved API key can be used for the lookup.
        /// </summary>
        public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
        {
            if (EntryCache.TryGetValue(id, out SteamWorkshopEntry? cached) && cached != null)
            {
                PopulateInstallInfo(cached);
                return cached;
            }

            return await FetchEntryDetails(id, null, cancellationToken);
        }

        private async Task<SteamWorkshopEntry?> FetchEntryDetails(string id, Dictionary<string, string>? filters,
            CancellationToken cancellationToken = default)
        {
            // The cache is checked again here because InstallEntryWithFilters calls this method
            // directly rather than through GetEntry.
            if (EntryCache.TryGetValue(id, out SteamWorkshopEntry? cached) && cached != null)
            {
                PopulateInstallInfo(cached);
                return cached;
            }

            cancellationToken.ThrowIfCancellationRequested();
            string apiKey = GetApiKey(filters);
            // A missing key, an HTTP failure or the absence of a matching detail all yield null
            // rather than an exception.
            if (string.IsNullOrWhiteSpace(apiKey))
                return null;

            string url = new StringBuilder(ApiBase + "/IPublishedFileService/GetDetails/v1/?")
                .Append($"key={Uri.EscapeDataString(apiKey)}")
                .Append($"&publishedfileids[0]={Uri.EscapeDataString(id)}")
                .Append("&includetags=1")
                .Append("&includeimages=1")
                .Append("&short_description=1")
                .ToString();

            HttpResponseMessage response = await HttpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            string rawJson = await response.Content.ReadAsStringAsync(cancellationToken);
            SteamGetDetailsResponse? wrapper = JsonConvert.DeserializeObject<SteamGetDetailsResponse>(rawJson);

            // Only a detail for the requested id whose Result equals 1 is accepted. Details for
            // other ids or with any other result code are ignored.
            SteamPublishedFileDetail? detail = wrapper?.Response?.PublishedFileDetails?
                .FirstOrDefault(d => d.PublishedFileId == id && d.Result == 1);

            if (detail == null)
                return null;

            SteamWorkshopEntry entry = new(detail);
            PopulateInstallInfo(entry);
            // The entry is cached after its install info is populated, so later cache hits start
            // from current values and then refresh them again.
            EntryCache.Add(id, entry);
            return entry;
        }

        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(
            IStoreEntryType entryType, string categoryId,
            string categoryType = "", int page = 0, int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            return GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(
            IStoreEntryType entryType, string categoryId,
            string categoryType, Dictionary<string, string>? filters,
            int page = 0, int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This branch runs before the key and game checks, so installed items are listed even
            // with no API key or Game filter.
            if (categoryId == InstalledMetaCategory)
                return await GetInstalledEntries(page, pageSize, cancellationToken);

            string apiKey = GetApiKey(filters);
            if (string.IsNullOrWhiteSpace(apiKey))
                return PagedRecords<IStoreEntry>.Empty;

            uint appId = GetAppId(filters);
            // Without a game the method returns an empty page rather than querying across all of
            // Steam.
            if (appId == 0)
                return PagedRecords<IStoreEntry>.Empty;

            // Example: "__TRENDING__" selects 3 and "__LATEST__" selects 1, while any other id,
            // including a real tag name, falls through to 12.
            int queryType = categoryId switch
            {
                PopularMetaCategory => QueryTypeSubscriptions,
                TrendingMetaCategory => QueryTypeTrend,
                LatestMetaCategory => QueryTypeLatest,
                _ => QueryTypeSubscriptions
            };

            return await QueryWorkshopFiles(apiKey, appId, queryType, null, page, pageSize, cancellationToken);
        }

        public override Task<PagedRecords<IStoreEntry>> Search(
            IStoreEntryType entryType, string searchTerm,
            int page = 0, int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            return SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> SearchWithFilters(
            IStoreEntryType entryType, string searchTerm,
            Dictionary<string, string>? filters,
            int page = 0, int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            // Applies the same key and game preconditions as category browsing, then queries by
            // vote with the search text.
            cancellationToken.ThrowIfCancellationRequested();

            string apiKey = GetApiKey(filters);
            if (string.IsNullOrWhiteSpace(apiKey))
                return PagedRecords<IStoreEntry>.Empty;

            uint appId = GetAppId(filters);
            if (appId == 0)
                return PagedRecords<IStoreEntry>.Empty;

            return await QueryWorkshopFiles(apiKey, appId, QueryTypeVote, searchTerm, page, pageSize, cancellationToken);
        }

        private async Task<PagedRecords<IStoreEntry>> QueryWorkshopFiles(
            string apiKey, uint appId, int queryType, string? searchText,
            int page, int pageSize, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The caller's page index is zero-based and Steam's is one-based, and the page size is
            // capped at 100. Example: page 2 with pageSize 250 sends page=3 and numperpage=100.
            StringBuilder urlBuilder = new StringBuilder(ApiBase + "/IPublishedFileService/QueryFiles/v1/?")
                .Append($"key={Uri.EscapeDataString(apiKey)}")
                .Append($"&query_type={queryType}")
                .Append($"&page={page + 1}")  // Steam pages are 1-based
                .Append($"&numperpage={Math.Min(pageSize, 100)}")
                .Append($"&appid={appId}")
                .Append("&return_short_description=1")
                .Append("&return_metadata=1")
                .Append("&return_tags=1")
                .Append("&return_previews=1")
                .Append("&return_vote_data=1");

            // A blank term adds no search_text parameter, so a blank search returns a plain
            // vote-ranked listing.
            if (!string.IsNullOrWhiteSpace(searchText))
                urlBuilder.Append($"&search_text={Uri.EscapeDataString(searchText)}");

            HttpResponseMessage response = await HttpClient.GetAsync(urlBuilder.ToString(), cancellationToken);
            if (!response.IsSuccessStatusCode)
                return PagedRecords<IStoreEntry>.Empty;

            string rawJson = await response.Content.ReadAsStringAsync(cancellationToken);
            SteamQueryFilesResponse? wrapper = JsonConvert.DeserializeObject<SteamQueryFilesResponse>(rawJson);

            if (wrapper?.Response == null)
                return PagedRecords<IStoreEntry>.Empty;

            // Unavailable items are dropped, so a page can hold fewer items than requested. Each
            // remaining item is cached before its install info is populated.
            List<IStoreEntry> items = (wrapper.Response.PublishedFileDetails ?? [])
                .Where(d => d.IsAvailable)
                .Select(d =>
                {
                    SteamWorkshopEntry entry = new(d);
                    EntryCache.Add(d.PublishedFileId, entry);
                    PopulateInstallInfo(entry);
                    return entry;
                })
                .ToList<IStoreEntry>();

            // Total comes from Steam's response, while the page index passed back is the caller's
            // zero-based value.
            return new PagedRecords<IStoreEntry>(wrapper.Response.Total, page, pageSize, items);
        }

        #endregion

        #region Install / Update

        public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
        {
            // Because GetEntry looks the item up with only the saved key, this overload cannot use
            // a key given in filters.
            if (await GetEntry(id, cancellationToken) is not SteamWorkshopEntry entry)
                return RunningTask.FailureReason($"No Workshop item found with id {id}.");

            return await InstallEntryInternal(entry, cancellationToken);
        }

        public override async Task<RunningTask> InstallEntryWithFilters(
            string id, Dictionary<string, string>? filters,
            CancellationToken cancellationToken = default)
        {
            // The filtered lookup runs first so a key supplied in filters can be used. GetEntry is
            // only consulted when that lookup yields nothing.
            SteamWorkshopEntry? entry = await FetchEntryDetails(id, filters, cancellationToken)
                ?? await GetEntry(id, cancellationToken) as SteamWorkshopEntry;

            if (entry == null)
                return RunningTask.FailureReason($"No Workshop item found with id {id}.");

            return await InstallEntryInternal(entry, cancellationToken);
        }

        private async Task<RunningTask> InstallEntryInternal(SteamWorkshopEntry entry,
            CancellationToken cancellationToken = default)
        {
            // The title depends on IsInstalled because updates reuse the install path: files are
            // rewritten and the old record is replaced.
            string taskTitle = entry.IsInstalled
                ? $"Updating {entry.Name}..."
                : $"Installing {entry.Name}...";

            RunningTask task = RunningTasks.CreateTask(taskTitle);

            // The actual work runs inside the task callback. Failures, whether reported through
            // the ActionResult or thrown, end the task with Error rather than propagating to the
            // caller.
            return task.RunAsync(async task =>
            {
                try
                {
                    BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                    ActionResult result = await InstallWorkshopItem(entry, task);

                    if (!result.Status)
                    {
                        task.End(TaskState.Error, $"Failed to install {entry.Name}: {result.Reason}");
                        return;
                    }

                    AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                    task.End(TaskState.Completed, "");
                }
                catch (Exception ex)
                {
                    task.End(TaskState.Error, $"Failed to install {entry.Name}: {ex.Message}");
                }
            });
        }

        private async Task<ActionResult> InstallWorkshopItem(SteamWorkshopEntry entry, RunningTask task)
        {
            // Items without a direct FileUrl cannot be fetched over HTTP. The failure message
            // tells the user to install them another way.
            if (string.IsNullOrWhiteSpace(entry.Detail.FileUrl))
                return ActionResult.FailureReason($"{entry.Name} is not available for direct download. " +
                    "Please install it manually using steamcmd or the Steam client.");

            // GetFileName strips any directory parts, so "a/b/c.zip" becomes "c.zip" and the file
            // stays inside the item folder. A blank name, ".", or ".." is replaced by the
            // sanitized item name plus its id; for example, "My Mod!" with id 123 gives
            // "My_Mod__123".
            string fname = Path.GetFileName(entry.Detail.Filename ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fname) || fname == "." || fname == "..")
                fname = $"{itemNameSanitizer().Replace(entry.Name, "_")}_{entry.Id}";

            string ext = Path.GetExtension(fname);
            // A name without an extension is assumed to be a zip archive, so ".zip" is appended
            // and the download is extracted. Example: "My_Mod__123" becomes "My_Mod__123.zip".
            if (string.IsNullOrWhiteSpace(ext) || !ext.StartsWith('.'))
            {
                ext = ".zip";
                fname += ext;
            }

            // The Guid keeps concurrent downloads of the same item from colliding. The extension
            // is kept so the zip check below sees the same value.
            string tempPath = Path.Combine(Path.GetTempPath(), $"steam_{entry.Id}_{Guid.NewGuid()}{ext}");

            bool ok = await Utilities.DownloadFileWithProgressAsync(entry.Detail.FileUrl, tempPath, task,
                timeout: false, userAgent: UserAgent);

            if (!ok)
                return ActionResult.FailureReason($"Failed to download {entry.Name}.");

            // The temp file is marked temporary on Windows only; the non-zip branch resets the
            // moved file to Normal.
            if (OperatingSystem.IsWindows())
                File.SetAttributes(tempPath, FileAttributes.Temporary);

            // Every file of an item lives under workshop_content/{id}. The recorded paths are
            // relative to App.BaseDirectory so that DeleteEntry and SetEntryDisabled can rebuild
            // them.
            string appDownloadRoot = Path.Combine(App.BaseDirectory, WorkshopDir, entry.Id);
            List<string> installedFiles = [];

            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(appDownloadRoot);
                try
                {
                    List<string> extracted = [];
                    await Utilities.ExtractZipArchiveAsync(tempPath, appDownloadRoot,
                        trackExtractedFiles: extracted);

                    // Extracted paths are prefixed with the item folder. Example: archive entry
                    // "maps/a.bsp" for item 123 is recorded as "workshop_content/123/maps/a.bsp".
                    installedFiles.AddRange(extracted.Select(p => Path.Combine(WorkshopDir, entry.Id, p)));
                }
                catch (Exception ex)
                {
                    task?.End(TaskState.Error, $"Failed to extract {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
                }
            }
            else
            {
                string destPath = Path.Combine(appDownloadRoot, fname);
                try
                {
                    Directory.CreateDirectory(appDownloadRoot);
                    // Overwrite is enabled so an update replaces an existing file of the same
                    // name.
                    File.Move(tempPath, destPath, true);
                    installedFiles.Add(Path.Combine(WorkshopDir, entry.Id, fname));
                    if (OperatingSystem.IsWindows())
                        File.SetAttributes(destPath, FileAttributes.Normal);
                }
                catch (Exception ex)
                {
                    task?.End(TaskState.Error, $"Failed to save {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to save {entry.Name}: {ex.Message}");
                }
            }

            // The previous record is removed first so that each entry keeps only one
            // InstalledItem, reflecting the latest version and file list.
            if (FindInstalledItem(entry.Id) is InstalledItem previous)
                datastore.Delete(previous);

            datastore.Add(new InstalledItem
            {
                EntryId = entry.Id,
                StoreName = nameof(SteamWorkshopStore),
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles
            });

            // The temp file is deleted only for zips. In the other branch it was already moved, so
            // it no longer exists.
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            AfterInstallEntry?.Invoke(entry, new EventArgs<IStoreEntry>(entry));
            return ActionResult.Success;
        }

        #endregion

        #region Delete

        public override async Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            InstalledItem? installed = FindInstalledItem(id);
            if (installed == null)
                return ActionResult.FailureReason($"Entry {id} is not installed.");

            string baseDir = Path.GetFullPath(App.BaseDirectory);
            string enabledRoot = Path.Combine(App.BaseDirectory, WorkshopDir, id);
            string disabledRoot = Path.Combine(App.BaseDirectory, DisabledWorkshopDir, id);

            // Recorded paths are always in the enabled layout. For a disabled item each one is
            // rebased onto the disabled root; for example, "workshop_content/123/a/b.txt" becomes
            // "workshop_content.disabled/123/a/b.txt".
            foreach (string relativePath in installed.EntryInstalledFiles ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();

                string absolutePath = Path.GetFullPath(Path.Combine(App.BaseDirectory, relativePath));
                if (installed.Disabled)
                    absolutePath = Path.GetFullPath(Path.Combine(disabledRoot, Path.GetRelativePath(enabledRoot, absolutePath)));
                // Each resolved path must stay under the application directory, compared
                // case-insensitively on Windows. Hitting a path outside it returns early: files
                // deleted before that point stay deleted and the record is kept.
                if (!absolutePath.StartsWith(baseDir, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return ActionResult.FailureReason($"File {relativePath} is outside the application directory.");

                // Missing files are skipped, so an install that is already partly gone can still
                // be removed.
                if (File.Exists(absolutePath))
                {
                    try { File.Delete(absolutePath); }
                    catch (Exception ex)
                    {
                        return ActionResult.FailureReason($"Failed to delete {relativePath}: {ex.Message}");
                    }
                }
            }

            // Only the item's root folder is considered, and only the tree that matches the
            // current disabled flag.
            TryDeleteEmptyDirectory(installed.Disabled ? disabledRoot : enabledRoot, baseDir);

            datastore.Delete(installed);
            return ActionResult.Success;
        }

        /// <summary>
        /// Best effort: the folder is removed only when it is empty and inside baseDir, and any
        /// error is ignored.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string path, string baseDir)
        {
            try
            {
                string full = Path.GetFullPath(path);
                if (!full.StartsWith(baseDir, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return;

                if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
                    Directory.Delete(full);
            }
            catch (Exception) { }
        }

        #endregion

        #region Enable / Disable

        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            InstalledItem? installed = FindInstalledItem(id);
            if (installed == null)
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

            // Asking for the state the item is already in is a no-op and moves no files.
            if (installed.Disabled == disabled)
                return Task.CompletedTask;

            string enabledRoot = Path.Combine(App.BaseDirectory, WorkshopDir, id);
            string disabledRoot = Path.Combine(App.BaseDirectory, DisabledWorkshopDir, id);
            // A path containing a separator is treated as base-relative, which is how installs
            // record it. A bare file name is placed inside the item folder: "a.pak" maps to
            // enabledRoot/a.pak, while "workshop_content/123/a.pak" maps to
            // base/workshop_content/123/a.pak.
            string EnabledPath(string relativePath) =>
                relativePath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0
                    ? Path.Combine(App.BaseDirectory, relativePath)
                    : Path.Combine(enabledRoot, relativePath);

            // The record keeps enabled-layout paths in both states; only this flag changes. It is
            // persisted after all moves complete.
            installed.Disabled = disabled;

            if (disabled)
            {
                Directory.CreateDirectory(disabledRoot);
                foreach (string relativePath in installed.EntryInstalledFiles ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string source = EnabledPath(relativePath);
                    string destination = Path.Combine(disabledRoot, Path.GetRelativePath(enabledRoot, source));
                    // Parent folders are created so nested files keep their subpaths. Missing
                    // sources are skipped, and existing destinations are overwritten.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (File.Exists(source))
                        File.Move(source, destination, true);
                }
            }
            else
            {
                Directory.CreateDirectory(enabledRoot);
                foreach (string relativePath in installed.EntryInstalledFiles ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // This branch reverses the disable move: the enabled location is computed
                    // first and then mapped into the disabled tree to find the source.
                    string destination = EnabledPath(relativePath);
                    string source = Path.Combine(disabledRoot, Path.GetRelativePath(enabledRoot, destination));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (File.Exists(source))
                        File.Move(source, destination, true);
                }
            }

            // Saving the flag is what lets DeleteEntry and later toggles know which tree currently
            // holds the files.
            datastore.Update(installed);
            return Task.CompletedTask;
        }

        #endregion

        #region Filters

        public override IEnumerable<string> GetSupportedFilterKeys() => SupportedFilterKeys;

        public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey)
        {
            // ApiKey offers no suggestions because it is free text. Game lists the known names in
            // alphabetical order, and any other key gets an empty list.
            return filterKey switch
            {
                "ApiKey" => Task.FromResult<IEnumerable<string>>([]),
                "Game" => Task.FromResult<IEnumerable<string>>(
                    PopularWorkshopGames.Keys.OrderBy(k => k).ToList()),
                _ => Task.FromResult<IEnumerable<string>>([])
            };
        }

        #endregion

        #region Regex

        /// <summary>
        /// Matches each character other than an ASCII letter, digit, underscore or hyphen. Each
        /// match is replaced with "_" when building fallback file names.
        /// </summary>
        [GeneratedRegex("[^a-zA-Z0-9_\\-]")]
        private static partial Regex itemNameSanitizer();

        #endregion
    }
}
