/*
 * Command-line driver that starts a Host, runs one store command through its WebMethods and prints
 * the result as indented JSON, with enums written as names. Arguments are split into --app/--data
 * options, Key=Value filters and positional words, and the first word picks the command. The host
 * is stopped before printing, so tasks such as installs finish and settings, including saved
 * filter selections, are written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using StoreHost;
using StorePlugin;

const string Usage = "usage: StoreHost [--app MinecraftApp|CompositeServerStatus|GenericApp] [--data DIR] COMMAND [ARGS] [Key=Value ...]\n" +
    "commands: stores | categories STORE | browse STORE CATEGORY [PAGE] | search STORE TERM [PAGE] | entry STORE ID | filters STORE KEY |\n" +
    "          install STORE ID | uninstall STORE ID | disable STORE ID | enable STORE ID | update-all | repository";

string appName = "MinecraftApp", data = "data";
List<string> words = [];
Dictionary<string, string> filters = [];
// Words with an '=' are split at the first '=' only: "Version=1.20=x" gives key Version and value
// "1.20=x"; a repeated key keeps its last value.
for (int i = 0; i < args.Length; i++)
{
    // An --app or --data given as the last argument has no value to take, so it falls through and
    // is kept as a positional word.
    if (args[i] is "--app" or "--data" && i + 1 < args.Length)
    {
        if (args[i] == "--app") appName = args[++i]; else data = args[++i];
    }
    else if (args[i].Split('=', 2) is [var key, var value])
        filters[key] = value;
    else
        words.Add(args[i]);
}

if (words.Count == 0)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

// A missing word stops the run with the usage text; a missing page means page 0, while a
// non-numeric one makes int.Parse throw.
string Word(int index) => index < words.Count ? words[index] : throw new ArgumentException(Usage);
int Page(int index) => index < words.Count ? int.Parse(words[index]) : 0;

Host host = await Host.StartAsync(appName, data);
WebMethods web = host.Web;
object result = words[0] switch
{
    "stores" => web.GetStores(),
    "categories" => await web.GetCategories(Word(1)),
    "browse" => await web.GetEntries(Word(1), Word(2), Page(3), filters),
    "search" => await web.Search(Word(1), Word(2), Page(3), filters),
    "entry" => await web.GetEntry(Word(1), Word(2)),
    "filters" => await web.GetFilterValues(Word(1), Word(2), filters),
    "install" => await web.InstallEntry(Word(1), Word(2), filters),
    "uninstall" => await web.DeleteEntry(Word(1), Word(2)),
    "disable" => await web.SetEntryDisabled(Word(1), Word(2), true),
    "enable" => await web.SetEntryDisabled(Word(1), Word(2), false),
    "update-all" => await host.Plugin.InstallAllUpdates(),
    "repository" => host.Features.GetFeature<IStoreRepository>()!.GetStores().Select(s => s.Name),
    _ => throw new ArgumentException(Usage),
};

await host.StopAsync();
Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
return 0;
