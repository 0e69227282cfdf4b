/*
 * Tests the Steam Workshop store through the web methods. It covers the fixed categories and their
 * orders, the Game and ApiKey filters, entry details that outlive a restart, and installing a zip
 * item and a single-file item under workshop_content. It also covers disabling, enabling and
 * deleting, and the failures for a missing or refused key, an unknown game or file, and an item
 * that must be installed by hand. Filter values given once are kept in the host's data folder, so
 * later calls with the same data folder can leave them out.
 */
using ModuleShared;
using static StorePlugin.Tests.Harness;

namespace StorePlugin.Tests
{
    public class SteamWorkshopTests
    {
        [Fact]
        public async Task BrowsesCategoriesAndSearchesWithTheGameAndKeyFilters()
        {
            var host = await Start();
            // There are four fixed categories, with the installed list last.
            Assert.Equal(["__POPULAR__", "__TRENDING__", "__LATEST__", "__INSTALLED__"],
                ((IEnumerable<IStoreCategory>)await host.Web.GetCategories(Steam)).Select(c => c.Id));
            // The RimWorld filters supply the game and the key. Later calls in this test pass no
            // filters and get the same items through the kept values.
            Assert.Equal(["2001", "2003", "2002"], Ids(await host.Web.GetEntries(Steam, "__POPULAR__", filters: RimWorld)));
            // The same three items come back in a different order for each category.
            Assert.Equal(["2002", "2003", "2001"], Ids(await host.Web.GetEntries(Steam, "__LATEST__")));
            Assert.Equal(["2002", "2001", "2003"], Ids(await host.Web.GetEntries(Steam, "__TRENDING__")));
            // Only a new Game is given here, and the key from the earlier call still applies. The
            // search is limited to that game's items.
            Assert.Equal(["4001"], Ids(await host.Web.Search(Steam, "tools", filters: new() { ["Game"] = "Garry's Mod" })));
        }

        [Fact]
        public async Task EntryDetailsAndTheApiKeyOutliveARestart()
        {
            var host = await Start();
            // This is the only call that supplies the key, and it does so before the restart.
            await host.Web.GetEntries(Steam, "__POPULAR__", filters: RimWorld);

            // The parent of the server folder is the data folder, because Host puts the server
            // under a "server" subfolder. Passing it here starts a new host on the same stored
            // data.
            var restarted = await Start(data: Path.GetDirectoryName(host.App.BaseDirectory));
            var entry = Assert.IsAssignableFrom<IStoreEntry>(await restarted.Web.GetEntry(Steam, "2001"));
            // Comparing a tuple checks the three fields in one assertion.
            Assert.Equal(("Better Trees", "1730000000", false), (entry.Name, entry.Version, entry.RequiresManualInstall));
            Assert.Equal("https://steamcommunity.com/sharedfiles/filedetails/?id=2001", entry.PageUrl);
            // Item 2003 is flagged as needing a manual install, which is the case the failure test
            // relies on.
            Assert.True(((IStoreEntry)await restarted.Web.GetEntry(Steam, "2003")).RequiresManualInstall);
        }

        [Fact]
        public async Task InstallsZipAndSingleFileItemsShownAsInstalled()
        {
            var host = await Start();
            await host.Web.InstallEntry(Steam, "2001", RimWorld);
            // No filters are passed here, so this install relies on the RimWorld values kept from
            // the install above.
            await host.Web.InstallEntry(Steam, "2002");
            await host.StopAsync();

            // A zip item is unpacked into workshop_content/<id>, keeping the archive's folders.
            Assert.True(File.Exists(host.Server("workshop_content", "2001", "Defs", "Trees.xml")));
            // A single-file item is saved into its own id folder under its file name.
            Assert.Equal("nightEvents=false\n", File.ReadAllText(host.Server("workshop_content", "2002", "QuietNights.cfg")));
            var installed = (PagedRecords<IStoreEntry>)await host.Web.GetEntries(Steam, "__INSTALLED__");
            // The ids are sorted so the check does not depend on which install finished first.
            Assert.Equal(["2001", "2002"], Ids(installed).Order());
            // A fresh install is at the current version, so no update is flagged.
            Assert.All(installed.Records, e => Assert.True(e.IsInstalled && !e.UpdateAvailable));
        }

        [Fact]
        public async Task DisablesEnablesAndDeletesAnItemKeepingItsFolders()
        {
            var host = await Start();
            await host.Ended(await host.Web.InstallEntry(Steam, "2001", RimWorld));
            string enabled = host.Server("workshop_content", "2001", "Defs", "Trees.xml");
            // Disabling moves the whole item folder, including the Languages subfolder, under
            // workshop_content.disabled at the same relative path.
            string disabled = host.Server("workshop_content.disabled", "2001", "Languages", "English", "Trees.xml");

            await host.Web.SetEntryDisabled(Steam, "2001", true);
            Assert.True(File.Exists(disabled) && !File.Exists(enabled));
            Assert.True(((IStoreEntry)await host.Web.GetEntry(Steam, "2001")).Disabled);
            await host.Web.SetEntryDisabled(Steam, "2001", false);
            // Enabling moves the files back unchanged.
            Assert.Equal("<Defs><ThingDef>Oak</ThingDef></Defs>", File.ReadAllText(enabled));

            await host.Web.SetEntryDisabled(Steam, "2001", true);
            // Delete works while the item is disabled and removes the files from the disabled
            // folder.
            Assert.True(((ActionResult)await host.Web.DeleteEntry(Steam, "2001")).Status);
            Assert.False(File.Exists(disabled) || ((IStoreEntry)await host.Web.GetEntry(Steam, "2001")).IsInstalled);
        }

        [Fact]
        public async Task FailsWithoutAcceptedKeyKnownGameIdOrFile()
        {
            var host = await Start();
            // Before any key has been given, the store reports itself Unavailable.
            Assert.True(host.Plugin.GetStores().Single(s => s.Name == "Steam Workshop").Unavailable);
            // A missing key, a refused key and an unknown game each give an empty list rather than
            // an error.
            Assert.Empty(Ids(await host.Web.GetEntries(Steam, "__POPULAR__", filters: new() { ["Game"] = "RimWorld" })));
            Assert.Empty(Ids(await host.Web.GetEntries(Steam, "__POPULAR__", filters: new() { ["Game"] = "RimWorld", ["ApiKey"] = "REFUSED" })));
            Assert.Empty(Ids(await host.Web.GetEntries(Steam, "__POPULAR__", filters: new() { ["Game"] = "No Such Game", ["ApiKey"] = RimWorld["ApiKey"] })));

            // An unknown id gives a failed ActionResult in place of an entry.
            Assert.False(Assert.IsType<ActionResult>(await host.Web.GetEntry(Steam, "9999")).Status);
            // An install of an unknown id returns a task that is already in Error, with no need to
            // wait for it.
            Assert.Equal(TaskState.Error, ((RunningTask)await host.Web.InstallEntry(Steam, "9999")).State);
            // A manual-install item does start a task, and the failure only shows once that task
            // has ended.
            RunningTask manual = await host.Ended(await host.Web.InstallEntry(Steam, "2003"));
            Assert.Equal(TaskState.Error, manual.State);
            Assert.Contains("install it manually", manual.Status);
            // Deleting an entry that was never installed fails with this exact reason.
            Assert.Equal("Entry 2003 is not installed.", ((ActionResult)await host.Web.DeleteEntry(Steam, "2003")).Reason);
        }
    }
}
