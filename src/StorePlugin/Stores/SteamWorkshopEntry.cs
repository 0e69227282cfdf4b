/*
 * Data shapes for Steam Workshop web API replies, read with Newtonsoft.Json through their
 * JsonProperty names, and an adapter that presents one published file as an IStoreEntry. Query and
 * detail replies both wrap a list of published file details, and the query reply also carries a
 * total. SteamWorkshopEntry derives each catalogue field from the detail it holds, and only the
 * install state fields are set separately. SteamWorkshopConfig is a SQLite row holding an API key.
 */
using Newtonsoft.Json;
using SQLite;

namespace StorePlugin.Stores
{
    internal class SteamQueryFilesResponse
    {
        [JsonProperty("response")]
        public SteamQueryFilesResult? Response { get; set; }
    }

    internal class SteamQueryFilesResult
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("publishedfiledetails")]
        public List<SteamPublishedFileDetail>? PublishedFileDetails { get; set; }
    }

    internal class SteamGetDetailsResponse
    {
        [JsonProperty("response")]
        public SteamGetDetailsResult? Response { get; set; }
    }

    internal class SteamGetDetailsResult
    {
        [JsonProperty("publishedfiledetails")]
        public List<SteamPublishedFileDetail>? PublishedFileDetails { get; set; }
    }

    internal class SteamTag
    {
        [JsonProperty("tag")]
        public string Tag { get; set; } = "";

        [JsonProperty("display_name")]
        public string? DisplayName { get; set; }
    }

    internal class SteamVoteData
    {
        [JsonProperty("score")]
        public double Score { get; set; }

        [JsonProperty("votes_up")]
        public int VotesUp { get; set; }

        [JsonProperty("votes_down")]
        public int VotesDown { get; set; }
    }

    internal class SteamPreview
    {
        [JsonProperty("url")]
        public string? Url { get; set; }
    }

    internal class SteamPublishedFileDetail
    {
        [JsonProperty("result")]
        public int Result { get; set; }

        [JsonProperty("publishedfileid")]
        public string PublishedFileId { get; set; } = "";

        [JsonProperty("creator")]
        public string Creator { get; set; } = "";

        [JsonProperty("consumer_appid")]
        public uint ConsumerAppId { get; set; }

        [JsonProperty("filename")]
        public string? Filename { get; set; }

        /// <summary>
        /// Nullable, so a file without a size gives SizeBytes null.
        /// </summary>
        [JsonProperty("file_size")]
        public long? FileSize { get; set; }

        [JsonProperty("file_url")]
        public string? FileUrl { get; set; }

        [JsonProperty("preview_url")]
        public string? PreviewUrl { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("short_description")]
        public string ShortDescription { get; set; } = "";

        [JsonProperty("time_created")]
        public long TimeCreated { get; set; }

        [JsonProperty("time_updated")]
        public long TimeUpdated { get; set; }

        [JsonProperty("subscriptions")]
        public int Subscriptions { get; set; }

        [JsonProperty("views")]
        public int Views { get; set; }

        /// <summary>
        /// Defaults to an empty list, so Tags still works when a reply has no tags field.
        /// </summary>
        [JsonProperty("tags")]
        public List<SteamTag> Tags { get; set; } = [];

        [JsonProperty("vote_data")]
        public SteamVoteData? VoteData { get; set; }

        [JsonProperty("previews")]
        public List<SteamPreview> Previews { get; set; } = [];

        [JsonProperty("banned")]
        public bool Banned { get; set; }

        /// <summary>Result 1 is OK; anything else (9 = not found) or a banned item is not shown.</summary>
        public bool IsAvailable => Result == 1 && !Banned;
    }

    internal class SteamWorkshopEntry : IStoreEntry
    {
        /// <summary>
        /// Kept out of JSON output, so a serialized entry shows only the mapped properties.
        /// </summary>
        [JsonIgnore] internal SteamPublishedFileDetail Detail;

        public SteamWorkshopEntry(SteamPublishedFileDetail detail) => Detail = detail;

        public string Id => Detail.PublishedFileId;
        /// <summary>
        /// The published file id serves as both the id and the slug.
        /// </summary>
        public string Slug => Detail.PublishedFileId;
        public string Name => Detail.Title;
        public string Description => Detail.ShortDescription;
        /// <summary>
        /// The update timestamp as text, so each new update of the item gives a different version
        /// string.
        /// </summary>
        public string Version => Detail.TimeUpdated.ToString();
        public string AuthorName => Detail.Creator;
        public string AuthorId => Detail.Creator;
        /// <summary>
        /// Prefers each tag's display name, falling back to its raw tag.
        /// </summary>
        public string[] Tags => Detail.Tags.Select(t => t.DisplayName ?? t.Tag).ToArray();
        public string[] Categories => [];
        public string[] Dependencies => [];
        public string[] Provides => [];
        public int DownloadCount => Detail.Subscriptions;
        /// <summary>
        /// Empty when the detail has no file URL, the same case RequiresManualInstall reports.
        /// </summary>
        public string DownloadUrl => Detail.FileUrl ?? "";
        public string SourceUrl => "";
        public string IconUrl => Detail.PreviewUrl ?? "";
        public string DiscussionUrl => "";
        public string PageUrl => $"https://steamcommunity.com/sharedfiles/filedetails/?id={Detail.PublishedFileId}";
        /// <summary>
        /// Previews without a URL are dropped.
        /// </summary>
        public string[] ScreenshotUrls => Detail.Previews.Select(p => p.Url).OfType<string>().ToArray();

        /// <summary>
        /// Maps the score onto five stars with Math.Round's round-half-to-even: 0.87 gives 4.35, so
        /// 4, and 0.5 gives 2.5, so 2. Without vote data there is no rating.
        /// </summary>
        public int? RatingStars => Detail.VoteData == null ? null : (int)Math.Round(Detail.VoteData.Score * 5);
        /// <summary>
        /// Counts both up and down votes.
        /// </summary>
        public int? RatingCount => Detail.VoteData == null ? null : Detail.VoteData.VotesUp + Detail.VoteData.VotesDown;

        public long? SizeBytes => Detail.FileSize;

        public bool RequiresManualInstall => string.IsNullOrWhiteSpace(Detail.FileUrl);

        public bool IsInstalled { get; set; }
        public string InstalledVersion { get; set; } = string.Empty;
        public DateTime? InstalledDate { get; set; }
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }
    }

    public class SteamWorkshopConfig
    {
        /// <summary>
        /// One row per saved configuration, numbered by SQLite through the auto-increment primary
        /// key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string ApiKey { get; set; } = string.Empty;
    }
}
