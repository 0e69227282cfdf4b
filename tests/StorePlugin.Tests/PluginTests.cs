/*
 * Tests the plug-in's own machinery rather than any one store. It checks which stores start for
 * each app type and for saved settings, the store repository that the plug-in registers as a
 * feature, InstallAllUpdates, errors for unknown store keys, and the ShutdownAppBeforeInstall
 * setting. It also covers the paging of PagedRecords and the expiry in InMemoryCache. A test that
 * passes its own data folder to Start can save settings there before the plug-in loads them.
 */
using ModuleShared;
using StorePlugin.Stores;
using static StorePlugin.Tests.Harness;

namespace StorePlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public async Task StartChoosesStoresByAppAndRegistersTheRepository()
        {
            var host = await Start();
            // For a MinecraftApp host the default store keys are the store type names, in this
            // order. AmpThemesStore is not among them. The Key property is read through dynamic
            // because GetStores gives plain objects.
            Assert.Equal(["SpigetStore", "ModrinthStore", Hangar, "CurseForgeStore", Steam],
                host.Web.GetStores().Select(s => (string)((dynamic)s).Key));
            // The plug-in registers itself as the IStoreRepository feature, so other code can add
            // stores through it.
            Assert.Same(host.Plugin, host.Features.GetFeature<IStoreRepository>());

            string data = Directory.CreateTempSubdirectory().FullName;
            // The host builds its JsonConfigSerializer on this same folder, so this Settings.json
            // is what the plug-in finds when it starts.
            new JsonConfigSerializer(data).Save(new Settings { Stores = { ActiveStores = [Settings.AvailableStore.Steam_Workshop] } });
            var generic = await Start(nameof(GenericApp), data);
            // On a GenericApp host the saved ActiveStores list alone decides which stores start.
            Assert.Equal([Steam], generic.Web.GetStores().Select(s => (string)((dynamic)s).Key));
        }

        [Fact]
        public async Task RepositoryRegistersStoresByTypeAndInstance()
        {
            var host = await Start();
            IStoreRepository repository = host.Features.GetFeature<IStoreRepository>()!;
            // Registering a store by type is awaited, while the CompositeServerStatus host below
            // is registered from an existing instance.
            await repository.RegisterStore(typeof(AmpThemesStore));
            // Single checks that a CompositeServerStatus host runs exactly one store.
            repository.RegisterStore((await Start(nameof(CompositeServerStatus))).Plugin.GetStores().Single());

            // The five default stores, plus the one registered by type, plus the one registered by
            // instance, make 7.
            Assert.Equal(7, repository.GetStores().Count());
            // A store registered by type is found under its type name, like the default stores.
            Assert.IsType<PagedRecords<IStoreEntry>>(await host.Web.GetEntries("AmpThemesStore", "any"));
            // A type that is not a store is refused with an ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => repository.RegisterStore(typeof(Settings)));
        }

        [Fact]
        public async Task InstallAllUpdatesReinstallsOlderEntriesLeavingOneRecord()
        {
            var host = await Start();
            // This call passes the RimWorld game and key once. The installs below pass no filters
            // and depend on those values being kept.
            await host.Web.GetEntries(Steam, "__LATEST__", filters: RimWorld);
            await host.Web.InstallEntry(Steam, "2001");
            await host.Web.InstallEntry(Hangar, "Bob/LandGuard");
            // StopAsync waits for both installs, so both records exist before they are changed.
            await host.StopAsync();
            foreach (InstalledItem item in host.Datastore.Get<InstalledItem>())
            {
                // Setting the version to "0" makes every record older than its store's current
                // version, so InstallAllUpdates reinstalls all of them.
                item.InstalledVersion = "0";
                host.Datastore.Update(item);
            }

            Assert.Equal(TaskState.Completed, (await host.Ended(await host.Plugin.InstallAllUpdates())).State);
            // Exactly two records remain, back at the current versions, so a reinstall updates the
            // existing record rather than adding another.
            Assert.Equal(["1730000000", "1.4.0"], host.Datastore.Get<InstalledItem>().Select(i => i.InstalledVersion));
        }

        [Fact]
        public async Task WebMethodsFailOnUnknownStoresAndStopTheAppBeforeInstall()
        {
            var host = await Start();
            // An unknown store key gives a failed ActionResult rather than an exception.
            Assert.False(Assert.IsType<ActionResult>(await host.Web.GetCategories("NoSuchStore")).Status);
            Assert.False(Assert.IsType<ActionResult>(await host.Web.InstallEntry("NoSuchStore", "1")).Status);
            // The failed install never started, so the app is still Ready.
            Assert.Equal(ApplicationState.Ready, host.App.State);

            ((Settings)host.Plugin.SettingStores.Single()).Stores.ShutdownAppBeforeInstall = true;
            await host.Ended(await host.Web.InstallEntry(Hangar, "Bob/LandGuard"));
            // With the setting on, the install stops the app before it writes files.
            Assert.Equal(ApplicationState.Stopped, host.App.State);
        }

        [Fact]
        public void PagedRecordsPastTheLastPageIsEmpty()
        {
            Assert.Equal([3], PagedRecords<int>.From([1, 2, 3], 2, 1).Records);
            // A page that starts past the last item gives back the shared Empty instance itself,
            // which is why Assert.Same is used.
            Assert.Same(PagedRecords<int>.Empty, PagedRecords<int>.From([1, 2, 3], 2, 2));
        }

        [Fact]
        public async Task InMemoryCacheEntriesExpire()
        {
            InMemoryCache<string, int> cache = new(TimeSpan.FromMilliseconds(100));
            cache.Add("a", 1);
            Assert.True(cache.TryGetValue("a", out int value) && value == 1);
            // The wait is twice the 100 ms lifetime, which leaves a margin before the lookup.
            await Task.Delay(200);
            Assert.False(cache.TryGetValue("a", out _));
        }
    }
}
