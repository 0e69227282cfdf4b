using ModuleShared;
using StoreHost;
using StorePlugin;

namespace StorePlugin.Tests
{
    /// <summary>Starts the plug-in as the example host joins it, in a data folder of its own, against stubs/WebApis (see test.sh).</summary>
    internal static class Harness
    {
        public const string Steam = "SteamWorkshopStore";
        public const string Hangar = "PaperHangarStore";
        /// <summary>
        /// A new dictionary on every read, so a test that changes these filters cannot leak them
        /// into another test.
        /// </summary>
        public static Dictionary<string, string> RimWorld => new() { ["Game"] = "RimWorld", ["ApiKey"] = "STANDIN-STEAM-KEY" };

        /// <summary>
        /// Without a data folder each host gets a fresh temporary one, so no install or setting
        /// carries over between tests.
        /// </summary>
        public static Task<Host> Start(string app = nameof(MinecraftApp), string? data = null) =>
            Host.StartAsync(app, data ?? Directory.CreateTempSubdirectory("storeplugin").FullName);

        public static string[] Ids(object page) => ((PagedRecords<IStoreEntry>)page).Records.Select(e => e.Id).ToArray();

        /// <summary>Waits for every task the plug-in started and gives back the one a web method returned.</summary>
        public static async Task<RunningTask> Ended(this Host host, object task)
        {
            await host.StopAsync();
            return (RunningTask)task;
        }

        public static string Server(this Host host, params string[] path) => Path.Combine([host.App.BaseDirectory, .. path]);
    }
}
