/*
 * Tests the Paper Hangar store through the web methods of a host that Harness starts in a new
 * temporary data folder, so installs never carry over between tests. The first test checks
 * sort-key and tag categories, the Platform and Version filters, and how the Version values
 * offered depend on the chosen Platform. The second follows one plug-in jar through install,
 * listing as installed, disabling and deleting in the server folder. The expected ids and file
 * contents come from the web services that Harness runs the plug-in against.
 */
using ModuleShared;
using static StorePlugin.Tests.Harness;

namespace StorePlugin.Tests
{
    public class PaperHangarTests
    {
        [Fact]
        public async Task BrowsesAndSearchesByPlatformWhoseVersionsAreTheFilterValues()
        {
            var host = await Start();
            // The category id here acts as a sort key. Assert.Equal on two sequences compares them
            // element by element, so the expected order is checked as well as the members.
            Assert.Equal(["Bob/LandGuard", "Alice/ChatCraft"], Ids(await host.Web.GetEntries(Hangar, "-downloads")));
            // Carol/ProxyQueue shows up only once VELOCITY is chosen, so an empty filter does not
            // browse that platform. Alice/ChatCraft is listed under both platforms.
            Assert.Equal(["Carol/ProxyQueue", "Alice/ChatCraft"], Ids(await host.Web.GetEntries(Hangar, "-stars", filters: new() { ["Platform"] = "VELOCITY" })));
            // A category id without a sign is taken as a tag and lists only the entries that carry
            // it.
            Assert.Equal(["Carol/ProxyQueue"], Ids(await host.Web.GetEntries(Hangar, "admin_tools")));
            // The search term and both filters narrow the list together.
            Assert.Equal(["Alice/ChatCraft"], Ids(await host.Web.Search(Hangar, "chat", filters: new() { ["Platform"] = "PAPER", ["Version"] = "1.21" })));
            // The versions offered belong to the chosen platform only. The cast is needed because
            // the web methods hand back their results as object.
            Assert.Equal(["3.3"], (IEnumerable<string>)await host.Web.GetFilterValues(Hangar, "Version", new() { ["Platform"] = "VELOCITY" }));
        }

        [Fact]
        public async Task InstallsDisablesAndDeletesAPlugin()
        {
            var host = await Start();
            // Harness.Ended waits in StopAsync for every running task, including tasks started by
            // other tasks, so the jar is complete before it is read.
            await host.Ended(await host.Web.InstallEntry(Hangar, "Alice/ChatCraft", new() { ["Platform"] = "PAPER" }));
            // The jar goes into the server's plugins folder, named from the entry's name and
            // version.
            string jar = host.Server("plugins", "ChatCraft-2.1.0.jar");
            Assert.Equal("ChatCraft 2.1.0", File.ReadAllText(jar));
            // The installed category is built from the install records, not from the remote
            // listing.
            Assert.Equal(["Alice/ChatCraft"], Ids(await host.Web.GetEntries(Hangar, "__INSTALLED__")));

            await host.Web.SetEntryDisabled(Hangar, "Alice/ChatCraft", true);
            // Disabling moves the jar into plugins.disabled instead of deleting it.
            Assert.True(File.Exists(host.Server("plugins.disabled", "ChatCraft-2.1.0.jar")) && !File.Exists(jar));

            Assert.True(((ActionResult)await host.Web.DeleteEntry(Hangar, "Alice/ChatCraft")).Status);
            // Delete also works on a disabled entry and removes the file from the disabled folder.
            Assert.Empty(Directory.GetFiles(host.Server("plugins.disabled")));
            // The first delete removed the install record, so a second delete reports failure
            // rather than throwing.
            Assert.False(((ActionResult)await host.Web.DeleteEntry(Hangar, "Alice/ChatCraft")).Status);
        }
    }
}
