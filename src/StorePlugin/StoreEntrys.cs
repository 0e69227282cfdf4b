/*
 * Defines the contracts for store listings, their categories and entry types, plus concrete
 * category classes. IStoreEntry combines fixed listing data with settable install state and
 * derives UpdateAvailable from two version strings. StoreCategory and StoreCategoryVM carry the
 * same seven string properties, and CreateFrom copies any IStoreCategory into the view-model form.
 * The Empty classes expose shared instances whose every property returns an empty string.
 */
namespace StorePlugin
{
    public interface IStoreEntry
    {
        string Id { get; }
        string Slug { get; }
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string AuthorName { get; }
        string AuthorId { get; }
        string[] Tags { get; }
        string[] Categories { get; }
        string[] Dependencies { get; }
        string[] Provides { get; }

        int DownloadCount { get; }
        string DownloadUrl { get; }
        string SourceUrl { get; }
        string IconUrl { get; }
        string DiscussionUrl { get; }
        string[] ScreenshotUrls { get; }

        int? RatingStars { get; }
        int? RatingCount { get; }

        long? SizeBytes { get; }

        /// <summary>
        /// Install state is settable, unlike the listing data above, so a caller can mark an entry
        /// after inspecting what is installed locally.
        /// </summary>
        bool IsInstalled { get; set; }
        string InstalledVersion { get; set; }
        /// <summary>
        /// This is a plain string inequality, not a version ordering: with Version "1.2" and
        /// InstalledVersion "1.2.0" it returns true, and an older Version also counts as an update.
        /// It is always false when IsInstalled is false.
        /// </summary>
        bool UpdateAvailable => IsInstalled && Version != InstalledVersion;

        System.DateTime? InstalledDate { get; set; }
        bool Disabled { get; set; }
        bool AutoUpdate { get; set; }

        /// <summary>
        /// These default members describe a free entry with no manual install and no page link; an
        /// implementer overrides only the ones that differ.
        /// </summary>
        bool RequiresManualInstall => false;
        bool RequiresPayment => false;
        string PaymentCurrency => string.Empty;
        decimal PaymentAmount => 0.0M;
        string PageUrl => string.Empty;
    }

    public interface IStoreCategory
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        string Type { get; }
        string IconUrl { get; }
        string IconName { get; }
        string IconSvg { get; }
    }

    public interface IStoreEntryType
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
    }

    public class StoreCategory : IStoreCategory
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string IconUrl { get; set; } = string.Empty;
        public string IconName { get; set; } = string.Empty;
        public string IconSvg { get; set; } = string.Empty;

        public StoreCategory() { }

        /// <summary>
        /// Name comes before Id here; Type, IconUrl and IconSvg keep their empty defaults.
        /// </summary>
        public StoreCategory(string Name, string Id, string IconName, string Description = "")
        {
            this.Name = Name;
            this.Id = Id;
            this.IconName = IconName;
            this.Description = Description;
        }
    }

    public class StoreCategoryVM : IStoreCategory
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string IconUrl { get; set; } = string.Empty;
        public string IconName { get; set; } = string.Empty;
        public string IconSvg { get; set; } = string.Empty;

        public StoreCategoryVM() { }

        /// <summary>
        /// Every argument after Id is optional and defaults to an empty string, matching the
        /// property initializers.
        /// </summary>
        public StoreCategoryVM(string Name, string Id, string Type = "", string IconName = "", string IconUrl = "", string IconSvg = "", string Description = "")
        {
            this.Id = Id;
            this.Name = Name;
            this.Description = Description;
            this.Type = Type;
            this.IconName = IconName;
            this.IconUrl = IconUrl;
            this.IconSvg = IconSvg;
        }

        /// <summary>
        /// All seven properties are copied, so the result never refers back to the source object.
        /// </summary>
        public static StoreCategoryVM CreateFrom(IStoreCategory storeCategory)
        {
            return new StoreCategoryVM
            {
                Id = storeCategory.Id,
                Name = storeCategory.Name,
                Description = storeCategory.Description,
                Type = storeCategory.Type,
                IconUrl = storeCategory.IconUrl,
                IconName = storeCategory.IconName,
                IconSvg = storeCategory.IconSvg
            };
        }
    }

    public class EmptyStoreCategory : IStoreCategory
    {
        public string Id => string.Empty;
        public string Name => string.Empty;
        public string Description => string.Empty;
        public string Type => string.Empty;
        public string IconUrl => string.Empty;
        public string IconName => string.Empty;
        public string IconSvg => string.Empty;

        /// <summary>
        /// The instance is read-only, so one shared copy can stand in wherever a category is
        /// absent.
        /// </summary>
        public static EmptyStoreCategory Instance { get; } = new();
    }

    public class EmptyStoreEntryType : IStoreEntryType
    {
        public string Id => string.Empty;
        public string Name => string.Empty;
        public string Description => string.Empty;

        /// <summary>
        /// Like EmptyStoreCategory.Instance, this is a single shared instance with no settable
        /// state.
        /// </summary>
        public static EmptyStoreEntryType Instance { get; } = new();
    }

}
