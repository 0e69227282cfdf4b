// Stand-in for the Steam Web API and Hangar's API, and for their file downloads, which this machine cannot reach.
// An HTTP proxy on 127.0.0.1: it answers CONNECT host:443, ends TLS itself with a self-signed certificate for the
// hosts it serves (written as PEM to --pem, for SSL_CERT_FILE), reads one GET and answers it from the catalogue,
// filtering, sorting and paging for real. The catalogue is re-read at each request, so an edit shows at once.
// usage: WebApis --catalogue FILE --pem FILE [--port N]
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

// Each accepted connection is served on its own task and carries one request: Serve answers the
// CONNECT, switches the socket to TLS with the certificate made at start-up, reads the inner
// request line and hands the rebuilt https URI to Answer. Answer picks a handler by matching the
// path's segments and returns a status, a content type and a body. Answer shares the parsed query
// string with its local Number and Page helpers, so paging reads limit and offset from the same
// request.
const string SteamFileHost = "steamusercontent-a.akamaihd.net";
const string HangarHost = "hangar.papermc.io";

string Option(string name, string? fallback = null) =>
    args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback ?? throw new ArgumentException($"{name} is required");

string cataloguePath = Option("--catalogue");

using RSA key = RSA.Create(2048);
CertificateRequest request = new("CN=StorePlugin web API stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder names = new();
foreach (string host in new[] { "api.steampowered.com", SteamFileHost, HangarHost })
    names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(Option("--pem"), certificate.ExportCertificatePem());

TcpListener listener = new(IPAddress.Loopback, int.Parse(Option("--port", "0")));
listener.Start();
Console.WriteLine($"listening on {listener.LocalEndpoint}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            NetworkStream network = client.GetStream();
            string[] connect = (await ReadHead(network)).Split(' ');
            if (connect[0] != "CONNECT")
                throw new InvalidOperationException($"only CONNECT is served, not {connect[0]}");
            await network.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());

            using SslStream tls = new(network);
            await tls.AuthenticateAsServerAsync(certificate);
            string target = (await ReadHead(tls)).Split(' ')[1];
            var (status, type, body) = Answer(new Uri($"https://{connect[1].Split(':')[0]}{target}"));
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(body);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
        }
    }
}

static async Task<string> ReadHead(Stream stream)
{
    StringBuilder head = new();
    byte[] one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
        head.Append((char)one[0]);
    return head.ToString();
}

(int, string, byte[]) Answer(Uri uri)
{
    JsonNode catalogue = JsonNode.Parse(File.ReadAllText(cataloguePath))!;
    var query = HttpUtility.ParseQueryString(uri.Query);
    int Number(string name, int fallback) => int.TryParse(query[name], out int value) ? value : fallback;
    JsonArray steamItems = catalogue["steam"]!["items"]!.AsArray();
    bool keyAccepted = catalogue["steam"]!["keys"]!.AsArray().Any(k => (string?)k == query["key"]);

    switch (uri.AbsolutePath.Trim('/').Split('/'))
    {
        case ["IPublishedFileService", "QueryFiles", "v1"]:
            if (!keyAccepted)
                return Error(403);
            string search = query["search_text"] ?? "";
            string sortKey = Number("query_type", 0) switch { 0 => "score", 1 => "time_created", 3 => "views", _ => "subscriptions" };
            JsonNode[] found = steamItems.Select(i => i!)
                .Where(i => Text(i, "consumer_appid") == query["appid"])
                .Where(i => Text(i, "title").Contains(search, StringComparison.OrdinalIgnoreCase)
                    || Text(i, "short_description").Contains(search, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => (double)(sortKey == "score" ? i["vote_data"]!["score"]! : i[sortKey]!))
                .ToArray();
            int perPage = Number("numperpage", 10);
            return Json(new JsonObject
            {
                ["response"] = new JsonObject
                {
                    ["total"] = found.Length,
                    ["publishedfiledetails"] = new JsonArray(found.Skip((Number("page", 1) - 1) * perPage).Take(perPage).Select(SteamDetail).ToArray()),
                },
            });

        case ["IPublishedFileService", "GetDetails", "v1"]:
            if (!keyAccepted)
                return Error(403);
            // Only the first id is read, so a request naming several files gets one detail back,
            // whereas Steam's GetDetails answers each publishedfileids entry it is given.
            string id = query["publishedfileids[0]"] ?? "";
            JsonNode? item = steamItems.FirstOrDefault(i => Text(i!, "publishedfileid") == id);
            return Json(new JsonObject
            {
                ["response"] = new JsonObject
                {
                    ["publishedfiledetails"] = new JsonArray(item == null ? new JsonObject { ["publishedfileid"] = id, ["result"] = 9 } : SteamDetail(item)),
                },
            });

        case ["ugc", var fileId]:
            return steamItems.FirstOrDefault(i => Text(i!, "publishedfileid") == fileId) is JsonNode file && SteamFile(file) is byte[] bytes
                ? (200, "application/octet-stream", bytes)
                : Error(404);

        case ["api", "v1", "projects"]:
            string platform = query["platform"] ?? "", version = query["version"] ?? "", text = query["query"] ?? "";
            JsonNode[] projects = Projects(catalogue)
                .Where(p => Text(p, "name").Contains(text, StringComparison.OrdinalIgnoreCase)
                    || Text(p, "description").Contains(text, StringComparison.OrdinalIgnoreCase))
                .Where(p => query["category"] == null || Text(p, "category") == query["category"])
                .Where(p => platform == "" || Versions(p, platform).Any(v => version == ""
                    || v["platformDependencies"]![platform]!.AsArray().Any(x => (string?)x == version)))
                .OrderByDescending(p => query["sort"] switch
                {
                    "-stars" => (IComparable)(double)p["stats"]!["stars"]!,
                    "-updated" => Text(p, "lastUpdated"),
                    "-newest" => Text(p, "createdAt"),
                    _ => (double)p["stats"]!["downloads"]!,
                })
                .ToArray();
            return Page(projects.Select(p => Without(p, "versions")), projects.Length);

        case ["api", "v1", "projects", var owner, var slug, .. var rest]:
            if (Projects(catalogue).FirstOrDefault(p => Text(p["namespace"]!, "owner").Equals(owner, StringComparison.OrdinalIgnoreCase)
                && Text(p["namespace"]!, "slug").Equals(slug, StringComparison.OrdinalIgnoreCase)) is not JsonNode project)
                return Error(404);
            switch (rest)
            {
                case []:
                    return Json(Without(project, "versions"));
                case ["versions"]:
                    JsonNode[] versions = Versions(project, query["platform"]).ToArray();
                    return Page(versions.Select(v => HangarVersion(project, v)), versions.Length);
                case ["versions", var name, var download, "download"]:
                    // The body is the catalogue's file text as UTF-8, not a real jar archive as
                    // Hangar serves.
                    return Versions(project, download).FirstOrDefault(v => Text(v, "name") == name) is JsonNode jar
                        ? (200, "application/java-archive", Encoding.UTF8.GetBytes(Text(jar, "file")))
                        : Error(404);
            }
            break;

        case ["api", "internal", "data", "platforms"]:
            return Json(catalogue["hangar"]!["platforms"]);
    }
    return Error(404);

    (int, string, byte[]) Page(IEnumerable<JsonNode> records, int count)
    {
        int limit = Number("limit", 25), offset = Number("offset", 0);
        return Json(new JsonObject
        {
            ["result"] = new JsonArray(records.Skip(offset).Take(limit).ToArray()),
            ["pagination"] = new JsonObject { ["count"] = count, ["limit"] = limit, ["offset"] = offset },
        });
    }
}

static string Text(JsonNode node, string name) => node[name]?.ToString() ?? "";

static (int, string, byte[]) Json(JsonNode? node) => (200, "application/json", Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null"));

static (int, string, byte[]) Error(int status) => (status, "text/plain", Encoding.UTF8.GetBytes(((HttpStatusCode)status).ToString()));

static JsonNode Without(JsonNode node, params string[] names)
{
    JsonObject copy = node.DeepClone().AsObject();
    foreach (string name in names)
        copy.Remove(name);
    return copy;
}

static IEnumerable<JsonNode> Projects(JsonNode catalogue) => catalogue["hangar"]!["projects"]!.AsArray().Select(p => p!);

// The project's versions, newest first as the catalogue lists them, that have a download for the platform.
static IEnumerable<JsonNode> Versions(JsonNode project, string? platform) =>
    project["versions"]!.AsArray().Select(v => v!).Where(v => platform == null || v["platformDependencies"]![platform] != null);

// A Steam item's download: its one file as it is, or a zip of its files; none without either.
static byte[]? SteamFile(JsonNode item)
{
    if (item["content"] != null)
        return Encoding.UTF8.GetBytes(Text(item, "content"));
    if (item["files"] is not JsonObject files)
        return null;

    using MemoryStream memory = new();
    using (ZipArchive zip = new(memory, ZipArchiveMode.Create, true))
    {
        foreach (var (name, text) in files)
        {
            using StreamWriter writer = new(zip.CreateEntry(name).Open());
            writer.Write(text!.ToString());
        }
    }
    return memory.ToArray();
}

static JsonNode SteamDetail(JsonNode item)
{
    JsonNode detail = Without(item, "files", "content");
    detail["result"] = 1;
    if (SteamFile(item) is byte[] bytes)
    {
        detail["file_url"] = $"https://{SteamFileHost}/ugc/{Text(item, "publishedfileid")}";
        detail["file_size"] = bytes.Length.ToString();
    }
    return detail;
}

static JsonNode HangarVersion(JsonNode project, JsonNode version)
{
    string owner = Text(project["namespace"]!, "owner"), slug = Text(project["namespace"]!, "slug"), name = Text(version, "name");
    byte[] jar = Encoding.UTF8.GetBytes(Text(version, "file"));
    JsonObject downloads = [];
    foreach (var (platform, _) in version["platformDependencies"]!.AsObject())
    {
        downloads[platform] = new JsonObject
        {
            ["fileInfo"] = new JsonObject { ["name"] = $"{slug}-{name}.jar", ["sizeBytes"] = jar.Length, ["sha256Hash"] = Convert.ToHexStringLower(SHA256.HashData(jar)) },
            ["downloadUrl"] = $"https://{HangarHost}/api/v1/projects/{owner}/{slug}/versions/{name}/{platform}/download",
            ["externalUrl"] = null,
        };
    }
    JsonNode output = Without(version, "file");
    output["downloads"] = downloads;
    return output;
}
