/*
 * Maps JSON resource records onto typed classes through Newtonsoft.Json attributes and adapts them
 * to the plugin's store interfaces. SpigetResource holds one record, and SpigetFile, Rating,
 * SpigetIcon, IdEntry and SpigetVersion hold its nested objects. SpigetCategory implements
 * IStoreCategory. SpigetEntry wraps a SpigetResource through From and exposes it as an
 * IStoreEntry. Many of its members are recomputed from the wrapped record on every read, including
 * download and icon addresses built from SpigetStore's base URIs. Install and user state live in
 * separate settable properties that the record never fills.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace StorePlugin.Stores
{
    /// <summary>
    /// Only Id and Name carry explicit JSON keys, and every string starts empty, so a category
    /// missing fields never yields null strings.
    /// </summary>
    internal class SpigetCategory : IStoreCategory
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        public string Description { get; set; } = "";
        public string Type { get; set; } = "";  
        public string IconUrl { get; set; } = "";
        public string IconName { get; set; } = "";
        public string IconSvg { get; set; } = "";
    }

    /// <summary>
    /// A single resource record; nested objects and arrays start as empty instances, so reading
    /// them is null-free when the JSON omits the key.
    /// </summary>
    public class SpigetResource
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("tag")]
        public string Tag { get; set; } = string.Empty;

        [JsonProperty("contributors")]
        public string Contributors { get; set; } = string.Empty;

        [JsonProperty("likes")]
        public int Likes { get; set; }

        /// <summary>
        /// SpigetEntry reads Size, SizeUnit, Url and ExternalUrl from this object to produce
        /// SizeBytes and DownloadUrl.
        /// </summary>
        [JsonProperty("file")]
        public SpigetFile File { get; set; } = new SpigetFile();

        [JsonProperty("testedVersions")]
        public string[] TestedVersions { get; set; } = Array.Empty<string>();

        [JsonProperty("links")]
        public Dictionary<string, string> Links { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Unlike the other nested objects, Rating has no initializer and stays null when the key
        /// is absent.
        /// </summary>
        [JsonProperty("rating")]
        public Rating Rating { get; set; }

        [JsonProperty("releaseDate")]
        public int ReleaseDate { get; set; }

        [JsonProperty("updateDate")]
        public int UpdateDate { get; set; }

        [JsonProperty("downloads")]
        public int Downloads { get; set; }

        [JsonProperty("icon")]
        public SpigetIcon Icon { get; set; } = new SpigetIcon();

        [JsonProperty("external")]
        public bool External { get; set; }

        [JsonProperty("premium")]
        public bool Premium { get; set; }

        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; } = string.Empty;

        [JsonProperty("author")]
        public IdEntry Author { get; set; } = new IdEntry();

        [JsonProperty("category")]
        public IdEntry Category { get; set; } = new IdEntry();

        [JsonProperty("version")]
        public SpigetVersion Version { get; set; } = new SpigetVersion();

        [JsonProperty("reviews")]
        public IdEntry[] Reviews { get; set; } = Array.Empty<IdEntry>();

        [JsonProperty("versions")]
        public IdEntry[] Versions { get; set; } = Array.Empty<IdEntry>();

        [JsonProperty("updates")]
        public IdEntry[] Updates { get; set; } = Array.Empty<IdEntry>();

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("documentation")]
        public string Documentation { get; set; } = string.Empty;

        [JsonProperty("sourceCodeLink")]
        public string SourceCodeLink { get; set; } = string.Empty;

        [JsonProperty("donationLink")]
        public string DonationLink { get; set; } = string.Empty;

        /// <summary>
        /// Formats as name then id in parentheses, for example "Foo (42)".
        /// </summary>
        public override string ToString()
        {
            return $"{Name} ({Id})";
        }
    }

    /// <summary>
    /// Size is a decimal paired with SizeUnit, which SizeBytes turns into bytes.
    /// </summary>
    public class SpigetFile
    {
        [JsonProperty("size")]
        public decimal Size { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("sizeUnit")]
        public string SizeUnit { get; set; } = string.Empty;

        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;

        [JsonProperty("externalUrl")]
        public string ExternalUrl { get; set; } = string.Empty;
    }

    public class Rating
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("average")]
        public decimal Average { get; set; }
    }

    public class SpigetIcon
    {
        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;
        [JsonProperty("data")]
        public string Data { get; set; } = string.Empty;
    }

    /// <summary>
    /// Used wherever the JSON refers to another record only by its numeric id.
    /// </summary>
    public class IdEntry
    {
        [JsonProperty("id")]
        public int Id { get; set; }
    }

    /// <summary>
    /// Version.Id is used in the fallback download address, and UUID is what SpigetEntry reports as
    /// Version.
    /// </summary>
    public class SpigetVersion
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("uuid")]
        public string UUID { get; set; } = string.Empty;
    }

    internal partial class SpigetEntry : IStoreEntry
    {
        /// <summary>
        /// The wrapped record that every computed property below reads on each access, so changes
        /// to it show up immediately.
        /// </summary>
        [JsonIgnore] internal readonly SpigetResource res;

        /// <summary>
        /// Id and Slug are both the numeric resource id rendered as a string, for example "42".
        /// </summary>
        public string Id => res.Id.ToString();
        public string? Slug => res.Id.ToString();
        public string Name => res.Name;
        /// <summary>
        /// The short tag serves as both Description and the only tag.
        /// </summary>
        public string? Description => res.Tag;
        public string? Version => res.Version.UUID;
        /// <summary>
        /// Always empty, because only the author's numeric id is available here.
        /// </summary>
        public string AuthorName => "";
        public string AuthorId => res.Author.Id.ToString();
        public string[]? Tags => [res.Tag];
        public string[]? Categories => [res.Category.Id.ToString()];
        /// <summary>
        /// Get-only auto-properties with no initializer, so they can be assigned only in a
        /// constructor.
        /// </summary>
        public string[]? Dependencies { get; }
        public string[]? Provides { get; }
        public int DownloadCount => res.Downloads;
        /// <summary>
        /// Picks the first available source. A non-blank ExternalUrl is used as is. Otherwise a
        /// non-blank File.Url is prefixed with ResourceBaseURI. Otherwise the address is built from
        /// the id, so Id 42 with Version.Id 7 gives ServerBaseURI +
        /// "resources/42/download?version=7".
        /// </summary>
        public string? DownloadUrl => string.IsNullOrWhiteSpace(res.File?.ExternalUrl) 
            ? string.IsNullOrWhiteSpace(res.File?.Url)
            ? $"{SpigetStore.ServerBaseURI}resources/{Id}/download?version={res.Version.Id}" 
            : SpigetStore.ResourceBaseURI + res.File.Url
            : res.File.ExternalUrl;
        /// <summary>
        /// This and the settable properties after it are not derived from res; callers fill them
        /// in.
        /// </summary>
        public string? SourceUrl { get; set; }
        /// <summary>
        /// Inline base64 Data wins and becomes a data URI labelled as JPEG. Otherwise Url is
        /// prefixed with ResourceBaseURI, and when both are blank the result is an empty string
        /// rather than null.
        /// </summary>
        public string? IconUrl => string.IsNullOrWhiteSpace(res.Icon.Data)
                ? string.IsNullOrWhiteSpace(res.Icon.Url) ? string.Empty : SpigetStore.ResourceBaseURI + res.Icon.Url
                : "data:image/jpg;base64," + res.Icon.Data;
        public string? DiscussionUrl => "https://www.spigotmc.org/resources/" + Id;
        public string[]? ScreenshotUrls { get; set; }
        public int? RatingStars { get; set; }
        /// <summary>
        /// Reports likes as the rating count, independent of Rating.Count.
        /// </summary>
        public int? RatingCount => res.Likes;
        /// <summary>
        /// Multiplies Size by 1024, or by 1024 * 1024 when SizeUnit is "MB", and rounds up, so 1.5
        /// KB gives 1536 and 0.3 KB gives 308 (307.2 rounded up). The explicit decimal-to-int cast
        /// throws OverflowException once the product passes int.MaxValue, so the long result never
        /// exceeds that.
        /// </summary>
        public long? SizeBytes => (long)(int)Math.Ceiling(res.File.Size * (res.File.SizeUnit == "MB" ? 1024 * 1024 : 1024));
        /// <summary>
        /// Install and user settings, held only in this object.
        /// </summary>
        public bool IsInstalled { get; set; }
        public string? InstalledVersion { get; set; }
        public DateTime? InstalledDate { get; set; }
        public bool Disabled { get; set; }
        public bool AutoUpdate { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Id})";
        }

        /// <summary>
        /// Factory that wraps the given record without copying it, so the entry reflects later
        /// changes to res.
        /// </summary>
        public static SpigetEntry From(SpigetResource res) => new SpigetEntry(res);
    }
}
