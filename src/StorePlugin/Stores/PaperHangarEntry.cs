/*
 * Maps Hangar API JSON onto typed classes through Newtonsoft property names, then presents one
 * project, plus an optional version and chosen platform, through the IStoreEntry shape.
 * HangarResult wraps a page of items with pagination counts. A project carries its namespace,
 * stats, settings links and keywords. A version carries download records keyed by platform name.
 * PaperHangarEntry computes every store field on each read from its Project, VersionInfo and
 * SelectedPlatform fields, so changing those fields changes the results without any refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    /// <summary>
    /// Lists and nested objects start as empty instances, so a key missing from the JSON leaves an
    /// empty value instead of null.
    /// </summary>
    internal class HangarResult<T>
    {
        [JsonProperty("result")]
        public List<T> Result { get; set; } = [];

        [JsonProperty("pagination")]
        public HangarPagination Pagination { get; set; } = new();
    }

    internal class HangarPagination
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }
    }

    internal class HangarNamespace
    {
        [JsonProperty("owner")]
        public string Owner { get; set; } = "";

        [JsonProperty("slug")]
        public string Slug { get; set; } = "";
    }

    internal class HangarLinkEntry
    {
        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";
    }

    internal class HangarLinkGroup
    {
        [JsonProperty("links")]
        public List<HangarLinkEntry> Links { get; set; } = [];
    }

    internal class HangarSettings
    {
        [JsonProperty("links")]
        public List<HangarLinkGroup> Links { get; set; } = [];

        [JsonProperty("keywords")]
        public List<string> Keywords { get; set; } = [];
    }

    internal class HangarProject
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        [JsonProperty("namespace")]
        public HangarNamespace Namespace { get; set; } = new();

        /// <summary>
        /// Joins owner and slug with a slash, so owner "abc" and slug "xyz" give "abc/xyz"; Id and
        /// PageUrl both use it.
        /// </summary>
        public string ProjectKey => $"{Namespace.Owner}/{Namespace.Slug}";

        [JsonProperty("stats")]
        public HangarStats Stats { get; set; } = new();

        [JsonProperty("settings")]
        public HangarSettings Settings { get; set; } = new();

        [JsonProperty("avatarUrl")]
        public string AvatarUrl { get; set; } = "";
    }

    internal class HangarStats
    {
        [JsonProperty("downloads")]
        public int Downloads { get; set; }

        [JsonProperty("stars")]
        public int Stars { get; set; }
    }

    internal class HangarFileInfo
    {
        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("sha256Hash")]
        public string HashSHA256 { get; set; } = string.Empty;
    }

    internal class HangarDownloadInfo
    {
        [JsonProperty("fileInfo")]
        public HangarFileInfo FileInfo { get; set; } = new();

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonProperty("externalUrl")]
        public string ExternalUrl { get; set; } = string.Empty;
    }

    internal class HangarVersion
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// Keyed by platform name; the entry's DownloadUrl and SizeBytes look records up here using
        /// SelectedPlatform.
        /// </summary>
        [JsonProperty("downloads")]
        public Dictionary<string, HangarDownloadInfo> Downloads { get; set; } = [];

        [JsonProperty("platformDependencies")]
        public Dictionary<string, List<string>> PlatformDependencies { get; set; } = [];
    }

    internal class HangarPlatformVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("subVersions")]
        public List<string> SubVersions { get; set; } = [];
    }

    internal class PaperHangarEntry : IStoreEntry
    {
        /// <summary>
        /// Starts as null despite its non-nullable type, so it must be assigned before any property
        /// below is read.
        /// </summary>
        [JsonIgnore] internal HangarProject Project = null!;
        [JsonIgnore] internal HangarVersion? VersionInfo;
        /// <summary>
        /// Chooses which Downloads key to use; when null, empty or absent from Downloads, the
        /// fallbacks in DownloadUrl and SizeBytes apply.
        /// </summary>
        [JsonIgnore] internal string? SelectedPlatform;

        public string Id => Project.ProjectKey;
        public string Slug => Project.Namespace.Slug;
        public string Name => Project.Name;
        public string Description => Project.Description;
        public string Version => VersionInfo?.Name ?? string.Empty;
        public string AuthorName => Project.Namespace.Owner;
        /// <summary>
        /// Hangar exposes only the owner name, so it serves as both the author's name and id.
        /// </summary>
        public string AuthorId => Project.Namespace.Owner;
        /// <summary>
        /// The null check covers JSON that sets keywords to null explicitly.
        /// </summary>
        public string[] Tags => Project.Settings.Keywords?.ToArray() ?? [];
        public string[] Categories => [];
        public string[] Dependencies => [];
        public string[] Provides => [];
        public int DownloadCount => Project.Stats.Downloads;

        public string DownloadUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(SelectedPlatform) &&
                    VersionInfo?.Downloads.TryGetValue(SelectedPlatform, out var d) == true)
                    return d.DownloadUrl;
                // Without a matching platform, takes the first entry in dictionary order; an empty
                // dictionary yields a default pair whose Value is null, so the result is "".
                return VersionInfo?.Downloads.FirstOrDefault().Value?.DownloadUrl ?? "";
            }
        }

        /// <summary>
        /// Flattens all link groups in order and takes the first link named "Source", ignoring
        /// case; gives "" when there is none or its Url is null.
        /// </summary>
        public string SourceUrl =>
            Project.Settings.Links
                .SelectMany(g => g.Links)
                .FirstOrDefault(l => l.Name.Equals("Source", StringComparison.OrdinalIgnoreCase))
                ?.Url ?? "";

        /// <summary>
        /// A blank or whitespace-only avatar falls back to a CDN path built from the numeric
        /// project id.
        /// </summary>
        public string IconUrl =>
            !string.IsNullOrWhiteSpace(Project.AvatarUrl)
                ? Project.AvatarUrl
                : $"https://hangarcdn.papermc.io/avatars/project/{Project.Id}.webp?v=1";

        /// <summary>
        /// Whichever link named "Discord" or "Support" comes first in group order wins; Discord is
        /// not preferred.
        /// </summary>
        public string DiscussionUrl =>
            Project.Settings.Links
                .SelectMany(g => g.Links)
                .FirstOrDefault(l =>
                    l.Name.Equals("Discord", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Equals("Support",  StringComparison.OrdinalIgnoreCase))
                ?.Url ?? "";

        public string PageUrl => $"https://hangar.papermc.io/{Project.ProjectKey}";

        public string[] ScreenshotUrls => [];

        public int? RatingStars => Project.Stats.Stars;
        /// <summary>
        /// Only a star total is available, so no rating count is reported.
        /// </summary>
        public int? RatingCount => null;

        public long? SizeBytes
        {
            get
            {
                if (!string.IsNullOrEmpty(SelectedPlatform) &&
                    VersionInfo?.Downloads.TryGetValue(SelectedPlatform, out var d) == true)
                    return d.FileInfo?.SizeBytes ?? 0;
                // Otherwise every platform's size is summed, so files of 1000 and 3000 bytes give
                // 4000; an empty dictionary gives 0 and a null VersionInfo gives null.
                return VersionInfo?.Downloads.Values.Sum(v => v.FileInfo?.SizeBytes ?? 0);
            }
        }

        /// <summary>
        /// The install-state properties below are plain settable values that nothing in this class
        /// derives from Project.
        /// </summary>
        public bool IsInstalled { get; set; }
        public string? InstalledVersion { get; set; }
        public DateTime? InstalledDate { get; set; }
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }
    }
}
