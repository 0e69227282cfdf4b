/*
 * Hosts the store plugin and acts as the registry of store instances that the web methods and
 * other features read. The constructor loads settings, registers the installed-item record type,
 * and may replace the active store list based on the host app's type. It then starts initializing
 * every active store at once and hands the shared stores dictionary to the web methods. InitAsync
 * exposes this object as an IStoreRepository feature, and PostInitAsync waits for all store
 * startups to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ModuleShared;
using Unity;
using Unity.Resolution;

namespace StorePlugin
{
    public class PluginMain : AMPPlugin, IStoreRepository
    {
        private readonly Settings settings;
        private readonly IUnityContainer container;
        private readonly IFeatureManager features;
        private readonly WebMethods webMethods;
        private readonly Task _storeInitTask;

        /// <summary>
        /// Stores started here are keyed by their type name, so two stores with one type name make
        /// Add throw.
        /// </summary>
        private async Task InstantiateStore(Type storeType)
        {
            if (storeType == null)
            {
                return;
            }

            // Only direct subclasses of StoreBase pass; a type two levels below it is rejected.
            if (storeType.BaseType != typeof(StoreBase))
            {
                throw new ArgumentException($"Type {storeType.FullName} is not a valid store type. It must inherit from {nameof(StoreBase)}.");
            }

            var instance = container.Resolve(storeType);

            if (instance is not StoreBase storeInstance)
            {
                return;
            }

            // A store is added only after its own init succeeds; a failed init leaves it out and
            // faults the combined startup task.
            await storeInstance.InitAsync();
            // Several of these calls run concurrently through Task.WhenAll, so writes to the
            // dictionary are locked.
            lock (stores)
                stores.Add(storeType.Name, storeInstance);
        }

        private readonly Dictionary<string, StoreBase> stores = [];

        public PluginMain(IConfigSerializer config, IApplicationWrapper app, IDataStoreProvider datastore, IUnityContainer container, IFeatureManager features)
        {
            settings = config.Load<Settings>();
            datastore.RegisterRecordType<InstalledItem>();
            this.container = container;
            this.features = features;

            // Uses the app's runtime type name to replace any saved store list with a fixed set
            // for that app.
            if (app.GetType().Name == "MinecraftApp")
            {
                settings.Stores.ActiveStores.Clear();
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_SpiGet);
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Modrinth);
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Hangar);
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.CurseForge);
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Steam_Workshop);
            }
            else if (app.GetType().Name == "CompositeServerStatus")
            {
                settings.Stores.ActiveStores.Clear();
                settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.AmpThemesStore);
            }

            // Select starts every store task here; a bad entry in the active list throws during
            // enumeration, inside the constructor.
            _storeInitTask = Task.WhenAll(settings.Stores.ActiveStoreTypes.Select(InstantiateStore));
            webMethods = container.Resolve<WebMethods>(new ParameterOverride("stores", stores),
                new ParameterOverride("settings", settings));
        }

        public override Task<WebMethodsBase> InitAsync()
        {
            features.RegisterFeature<IStoreRepository>(this);
            return Task.FromResult<WebMethodsBase>(webMethods);
        }

        /// <summary>
        /// The host waits on this task, so it completes only once every active store has finished
        /// initializing.
        /// </summary>
        public override Task PostInitAsync() => _storeInitTask;

        /// <summary>
        /// Returns the live values view without taking the lock.
        /// </summary>
        public IEnumerable<StoreBase> GetStores() => stores.Values;

        public void RegisterStore(StoreBase store)
        {
            lock (stores)
                stores.Add(store.Name, store);
        }

        public async Task RegisterStore(Type storeType) => await InstantiateStore(storeType);

        public Task RegisterStore<T>() where T : StoreBase, new() => RegisterStore(typeof(T));

        public override IEnumerable<SettingStore> SettingStores => [settings];
        public override bool HasFrontendContent => settings.Stores.ActiveStores.Count > 0;

        [ScheduleableTask("Update all store entries", "Store")]
        public Task<RunningTask> InstallAllUpdates() => webMethods.UpdateEverything();

    }
}
