// Plain stand-ins for the Spiget, Modrinth, CurseForge and AMP Themes stores: their code is not in this project.
// Each has its name, says it is unavailable, lists and finds nothing, and refuses install and delete with a reason.
// They derive directly from StoreBase, as PluginMain requires of every store type.
using ModuleShared;

namespace StorePlugin.Stores
{
    internal class SpigetStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        : StoreBase(app, tasks, datastore)
    {
        public override string Name => "Spiget";
        public override string Description => "SpigotMC plug-ins through Spiget (stand-in: not part of this project).";
        public override string LogoUrl => "";
        public override bool Unavailable => true;
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult<IEnumerable<IStoreCategory>>([]);
        public override Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult<IStoreEntry?>(null);
        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(RunningTask.FailureReason($"{Name} is not available."));
        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(ActionResult.FailureReason($"{Name} is not available."));
        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    internal class ModrinthStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        : StoreBase(app, tasks, datastore)
    {
        public override string Name => "Modrinth";
        public override string Description => "Mods and plug-ins from Modrinth (stand-in: not part of this project).";
        public override string LogoUrl => "";
        public override bool Unavailable => true;
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult<IEnumerable<IStoreCategory>>([]);
        public override Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult<IStoreEntry?>(null);
        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(RunningTask.FailureReason($"{Name} is not available."));
        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(ActionResult.FailureReason($"{Name} is not available."));
        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    internal class CurseForgeStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        : StoreBase(app, tasks, datastore)
    {
        public override string Name => "CurseForge";
        public override string Description => "Mods and plug-ins from CurseForge (stand-in: not part of this project).";
        public override string LogoUrl => "";
        public override bool Unavailable => true;
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult<IEnumerable<IStoreCategory>>([]);
        public override Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult<IStoreEntry?>(null);
        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(RunningTask.FailureReason($"{Name} is not available."));
        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(ActionResult.FailureReason($"{Name} is not available."));
        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    internal class AmpThemesStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
        : StoreBase(app, tasks, datastore)
    {
        public override string Name => "AMP Themes";
        public override string Description => "Themes for the AMP panel (stand-in: not part of this project).";
        public override string LogoUrl => "";
        public override bool Unavailable => true;
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult<IEnumerable<IStoreCategory>>([]);
        public override Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult<IStoreEntry?>(null);
        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default) => Task.FromResult(PagedRecords<IStoreEntry>.Empty);
        public override Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(RunningTask.FailureReason($"{Name} is not available."));
        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default) => Task.FromResult(ActionResult.FailureReason($"{Name} is not available."));
        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
