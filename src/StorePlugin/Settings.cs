/*
 * Saved plugin settings, holding one store section: the active stores, each store's chosen filter
 * values, and a flag to stop the app before installing. ActiveStoreTypes turns each active store
 * into the class the plugin instantiates.
 */
using ModuleShared;
using StorePlugin.Stores;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace StorePlugin
{
    public class Settings : SettingStore
    {
        [WriteAsString]
        public enum AvailableStore
        {
            None = 0,
            Minecraft_SpiGet = 1,
            Minecraft_Modrinth = 2,
            Minecraft_Hangar = 3,
            CurseForge = 4,
            Steam_Workshop = 5,
            AmpThemesStore = 6,
        }

        public StoreSettings Stores = new();

        [Description("External Services")]
        [SettingsGroupName("Store (Beta):shopping_bag")]
        public class StoreSettings : SettingSectionStore
        {
            /// <summary>
            /// Evaluated lazily, so the switch runs only when enumerated; None throws
            /// NotImplementedException and any undefined enum value throws
            /// InvalidOperationException.
            /// </summary>
            internal IEnumerable<Type> ActiveStoreTypes => from store in ActiveStores
                                                           select
            store switch
            {
                AvailableStore.Minecraft_SpiGet => typeof(SpigetStore),
                AvailableStore.Minecraft_Modrinth => typeof(ModrinthStore),
                AvailableStore.Minecraft_Hangar => typeof(PaperHangarStore),
                AvailableStore.CurseForge => typeof(CurseForgeStore),
                AvailableStore.AmpThemesStore => typeof(AmpThemesStore),
                AvailableStore.Steam_Workshop => typeof(SteamWorkshopStore),
                AvailableStore.None => throw new NotImplementedException(),
                _ => throw new InvalidOperationException(),
            } into type where type != null select type;

            /// <summary>
            /// Duplicate entries give the same type twice, and the second instance then fails when
            /// it is added under the same name.
            /// </summary>
            public List<AvailableStore> ActiveStores = [];

            public Dictionary<string, StoreEntryFilterSelections> StoreFilterSelections = [];
            public class StoreEntryFilterSelections
            {
                public Dictionary<string, string> Selected = [];
            }

            public bool ShutdownAppBeforeInstall = false;
        }
    }
}
