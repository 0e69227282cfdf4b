/*
 * A database row for one installed store entry: its store and entry, version, installed files,
 * install time, and disabled and auto-update flags.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace StorePlugin
{
    public class InstalledItem
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string StoreName { get; set; } = string.Empty;
        public string EntryId { get; set; } = string.Empty;
        public string InstalledVersion { get; set; } = string.Empty;
        /// <summary>
        /// The file list is stored as text in the blob property below, which JSON output leaves
        /// out.
        /// </summary>
        [TextBlob(nameof(EntryInstalledFilesBlob))]
        public List<string> EntryInstalledFiles { get; set; } // a list of files that were installed
        [JsonIgnore]
        public string EntryInstalledFilesBlob { get; set; }
        public DateTime InstalledOn { get; set; }
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }
    }
}
