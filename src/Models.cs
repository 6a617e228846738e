/*
 * Plain data classes that ApiClient fills from the service's JSON and StateStore keeps on disk.
 * Every list starts empty, so callers can read Count without a null check.
 */
using System.Collections.Generic;

namespace PelnoNo
{
    /// <summary>
    /// One titled row of the home feed.
    /// </summary>
    public class HomeSectionItem
    {
        public string Title { get; set; } = "";
        public List<MediaItem> Subjects { get; set; } = new List<MediaItem>();
    }

    /// <summary>
    /// A catalog entry as shown on a poster card. SubjectType 2 is a series, anything else a movie.
    /// </summary>
    public class MediaItem
    {
        public string SubjectId { get; set; } = "";
        public string DetailPath { get; set; } = "";
        public string Title { get; set; } = "";
        public string CoverUrl { get; set; } = "";
        public string Rating { get; set; } = "";
        public string Year { get; set; } = "";
        public int SubjectType { get; set; } = 1;
    }

    /// <summary>
    /// The detail page of one title with its seasons and language versions. CurrentSeason and
    /// CurrentEpisodeNumber are set by the player for the episode that is playing.
    /// </summary>
    public class MediaDetail : MediaItem
    {
        public string Description { get; set; } = "";
        public string Country { get; set; } = "";
        public List<SeasonData> Seasons { get; set; } = new List<SeasonData>();
        public List<DubData> Dubs { get; set; } = new List<DubData>();
        public int CurrentSeason { get; set; } = 1;
        public int CurrentEpisodeNumber { get; set; } = 1;

        /// <summary>
        /// A title counts as a series when its type is 2 or it lists any season.
        /// </summary>
        public bool IsSeries => SubjectType == 2 || Seasons.Count > 0;
    }

    public class SeasonData
    {
        public int SeasonNumber { get; set; } = 1;
        public List<int> Episodes { get; set; } = new List<int>();
    }

    /// <summary>
    /// One language version of a title; it points at its own subject and detail page.
    /// </summary>
    public class DubData
    {
        public string Name { get; set; } = "";
        public string Language { get; set; } = "";
        public bool IsOriginal { get; set; }
        public string SubjectId { get; set; } = "";
        public string DetailPath { get; set; } = "";
    }

    public class StreamResourceItem
    {
        public int Resolution { get; set; }
        public string QualityLabel { get; set; } = "";
        public long Size { get; set; }
        public string Url { get; set; } = "";
        public string ProxyUrl { get; set; } = "";
        public string LicenseKey { get; set; } = "";
    }

    public class CaptionTrackItem
    {
        public string Label { get; set; } = "";
        public string Lang { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public class SportEventItem
    {
        public string Title { get; set; } = "";
        public string League { get; set; } = "";
        public bool IsLive { get; set; }
        public string MatchTime { get; set; } = "";
        public List<StreamServerItem> Servers { get; set; } = new List<StreamServerItem>();
    }

    /// <summary>
    /// One playable source of a live event or channel, with its optional key and HTTP headers.
    /// </summary>
    public class StreamServerItem
    {
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    public class TvChannelItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Logo { get; set; } = "";
        public string Category { get; set; } = "";
        public List<StreamServerItem> Servers { get; set; } = new List<StreamServerItem>();
    }

    /// <summary>
    /// The device's VIP state. "------" stands for a referral code the server has not given yet.
    /// </summary>
    public class VipStatus
    {
        public bool IsPremium { get; set; }
        public string ReferralCode { get; set; } = "------";
        public int DaysLeft { get; set; }
        public int TotalReferrals { get; set; }
    }

    /// <summary>
    /// Sponsor settings; the defaults are the ones GetAdConfigAsync falls back to.
    /// </summary>
    public class AdConfigData
    {
        public bool Enabled { get; set; } = true;
        public string SponsorUrl { get; set; } = "https://sponsor.example/zone";
        public int DurationSeconds { get; set; } = 10;
        public int PlaybackIntervalMinutes { get; set; } = 25;
        public string DialogTitle { get; set; } = "VIP Sponsor Center";
        public string DialogMessage { get; set; } = "Support QUALALIN Stream! Open sponsor or wait for the countdown.";
        public Dictionary<string, AdPlacementCfg> Placements { get; set; } = new Dictionary<string, AdPlacementCfg>();
    }

    public class AdPlacementCfg
    {
        public bool Enabled { get; set; } = true;
        public string Url { get; set; } = "";
        public int IntervalMinutes { get; set; } = 25;
    }

    public class NoticePopupData
    {
        public bool Enabled { get; set; }
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string ActionUrl { get; set; } = "";
        public string ButtonText { get; set; } = "Open";
    }

    /// <summary>
    /// Everything the app keeps between runs; StateStore saves it as JSON.
    /// </summary>
    public class AppLocalState
    {
        public string DeviceId { get; set; } = "";
        public string PartnerId { get; set; } = "";
        public List<string> SearchHistory { get; set; } = new List<string>();
        public List<WatchHistoryEntry> WatchHistory { get; set; } = new List<WatchHistoryEntry>();
        public List<DownloadEntry> Downloads { get; set; } = new List<DownloadEntry>();
    }

    /// <summary>
    /// The last episode watched of one title, with the language version it was watched in.
    /// </summary>
    public class WatchHistoryEntry
    {
        public string SubjectId { get; set; } = "";
        public string DetailPath { get; set; } = "";
        public string Title { get; set; } = "";
        public string CoverUrl { get; set; } = "";
        public int SeasonNum { get; set; }
        public int EpisodeNum { get; set; }
        public bool IsSeries { get; set; }
        public string DubSubjectId { get; set; } = "";
        public string DubName { get; set; } = "";
        public string DubLanguage { get; set; } = "";
    }

    /// <summary>
    /// One MP4 download. Status is "downloading", "completed" or "failed" (with Error).
    /// </summary>
    public class DownloadEntry
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Quality { get; set; } = "";
        public string CoverUrl { get; set; } = "";
        public string Url { get; set; } = "";
        public string FilePath { get; set; } = "";
        public long TotalBytes { get; set; }
        public int Progress { get; set; }
        public string Status { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
