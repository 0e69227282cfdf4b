using ModuleShared;
using StorePlugin;
using Unity;

namespace StoreHost
{
    /// <summary>
    /// The host's part, as AMP plays it: a Unity container with the host's services (the stand-ins of stubs/ModuleShared),
    /// PluginMain resolved from it and initialised, and at the end its tasks awaited and its settings saved.
    /// </summary>
    public class Host
    {
        public readonly GenericApp App;
        public readonly RunningTasksManager Tasks = new();
        public readonly FeatureManager Features = new();
        public readonly SqliteDataStore Datastore;
        public readonly PluginMain Plugin;
        public WebMethods Web { get; private set; } = null!;

        private readonly JsonConfigSerializer config;

        private Host(string appName, string dataDirectory)
        {
            string server = Path.Combine(dataDirectory, "server");
            Directory.CreateDirectory(server);
            App = appName switch
            {
                nameof(MinecraftApp) => new MinecraftApp(server),
                nameof(CompositeServerStatus) => new CompositeServerStatus(server),
                _ => new GenericApp(server),
            };
            config = new JsonConfigSerializer(dataDirectory);
            Datastore = new SqliteDataStore(Path.Combine(dataDirectory, "datastore.db"));

            UnityContainer container = new();
            container.RegisterInstance<IConfigSerializer>(config);
            container.RegisterInstance<IApplicationWrapper>(App);
            container.RegisterInstance<IDataStoreProvider>(Datastore);
            container.RegisterInstance<IRunningTasksManager>(Tasks);
            container.RegisterInstance<IFeatureManager>(Features);
            Plugin = container.Resolve<PluginMain>();
        }

        public static async Task<Host> StartAsync(string appName, string dataDirectory)
        {
            Host host = new(appName, dataDirectory);
            host.Web = (WebMethods)await host.Plugin.InitAsync();
            await host.Plugin.PostInitAsync();
            return host;
        }

        /// <summary>Waits for every task the plug-in started, including those started by other tasks, then saves its settings.</summary>
        public async Task StopAsync()
        {
            RunningTask[] running;
            while ((running = Tasks.Tasks.Where(t => t.State == TaskState.Running).ToArray()).Length > 0)
                await Task.WhenAll(running.Select(t => t.Ended));

            foreach (SettingStore settings in Plugin.SettingStores)
                config.Save(settings);
        }
    }
}
