/*
 * Wraps one HttpClient that talks to the service's JSON API and to two external raw-file feeds,
 * and turns loosely shaped JSON into the app's model objects. The constructor sets TLS, device
 * headers and a 20-second timeout once. Every call then goes through GetStringAsync, PostJsonAsync
 * or GetExternalStringAsync, and the result is read with JsonHelper lookups that fall back to
 * defaults when keys are missing. Home, sports and TV lists are cached in fields until a forced
 * refresh. Sports and TV try a primary source and use the second only when the first yields
 * nothing. The two fire-and-forget methods swallow every failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace PelnoNo
{
    /// <summary>
    /// The cache fields and default headers belong to the instance, so a new ApiClient starts with
    /// empty caches and sends its own device headers.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Prefixed to every request path that does not start with "http", and to stream resource
        /// URLs that start with "/". The QUALALIN_BASE_URL setting replaces it when set.
        /// </summary>
        public static readonly string BaseUrl = Setting("QUALALIN_BASE_URL", "https://qualalin.example");
        /// <summary>
        /// Sent with " (Desktop)" appended in the X-App-Version header, AppVersionLabel and the
        /// heartbeat payload, and as the version part of the User-Agent.
        /// </summary>
        public const string AppVersion = "1.0.36";

        // TV channel sources:
        // 1. M3U playlist  (primary)
        // 2. /api/tv/channels  (fallback)
        private static readonly string AndroidTvM3uUrl = Setting("QUALALIN_TV_M3U_URL",
            "https://raw.githubusercontent.com/example-iptv/BDIX-IPTV/main/IPTV-Playlist.m3u");

        // Secondary live sports feed with direct stream URLs.
        private static readonly string WorldSportsJsonUrl = Setting("QUALALIN_SPORTS_JSON_URL",
            "https://raw.githubusercontent.com/example-sports/Sportlink-Live/main/api/world-sports.json");

        /// <summary>
        /// An environment setting, or the built-in address when it is not set.
        /// </summary>
        private static string Setting(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }

        /// <summary>
        /// The only HttpClient used, including for the external feeds, so the 20-second timeout and
        /// the default device headers apply to every request.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Supplied by the caller and never changed; it is sent as a header on every request and in
        /// the referral, ad-event and heartbeat payloads.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// Built once in the constructor from the machine name and reused in headers and POST
        /// payloads.
        /// </summary>
        private readonly string _deviceModel;
        /// <summary>
        /// Built once in the constructor and sent both as the X-App-OS header and in heartbeats.
        /// </summary>
        private readonly string _osVersion;

        // Cached feeds
        private List<HomeSectionItem> _cachedHome;
        /// <summary>
        /// Assigned even when empty, but an empty list is never served from cache because the cache
        /// check also requires Count &gt; 0.
        /// </summary>
        private List<SportEventItem> _cachedSports;
        /// <summary>
        /// Assigned only when at least one channel was found, so a failed load keeps the previous
        /// channel list for later unforced calls.
        /// </summary>
        private List<TvChannelItem> _cachedTv;

        /// <summary>
        /// Assigning SecurityProtocol replaces the process-wide setting with TLS 1.2 alone, so it
        /// affects every other connection the process opens through ServicePointManager.
        /// </summary>
        public ApiClient(string deviceId)
        {
            // Ensure Tls 1.2 is supported
            System.Net.ServicePointManager.SecurityProtocol = 
                System.Net.SecurityProtocolType.Tls12;

            _deviceId = deviceId;
            
            // Derive a human-readable device model from the machine name
            var machineName = Environment.MachineName ?? "PC";
            // Caps the name at 18 characters: a 25-character machine name keeps its first 18,
            // giving "Windows PC (" + 18 characters + ")".
            if (machineName.Length > 18) machineName = machineName.Substring(0, 18);
            _deviceModel = $"Windows PC ({machineName})";

            // Major 10 with build 22000 or higher is labelled Windows 11 with the full version
            // string. A build such as 19045 under major 10 gives "Windows 10.0 (19045)".
            var ver = Environment.OSVersion.Version;
            _osVersion = ver.Major == 10 && ver.Build >= 22000
                ? $"Windows 11 ({ver})"
                : $"Windows {ver.Major}.{ver.Minor} ({ver.Build})";

            // Decompression lets the server send gzip or deflate bodies, which reach
            // ReadAsStringAsync already decoded.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            _http = new HttpClient(handler);
            // A timeout surfaces as TaskCanceledException. Methods wrapped in try/catch swallow
            // it, and the rest pass it to the caller.
            _http.Timeout = TimeSpan.FromSeconds(20);
            
            // Default request headers identifying the device
            _http.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", $"StreamfitDesktop/{AppVersion} (Windows)");
            // Every request asks for JSON, including the M3U playlist download.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            // These four headers identify the device on every call, in addition to any payload
            // fields that repeat the same values.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Device-Id", _deviceId);
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Model", _deviceModel);
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-OS", _osVersion);
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", $"{AppVersion} (Desktop)");
        }

        /// <summary>
        /// Read-only views of the values computed in the constructor, for display elsewhere.
        /// </summary>
        public string DeviceModel => _deviceModel;
        public string OsVersion => _osVersion;
        public string AppVersionLabel => $"{AppVersion} (Desktop)";

        /// <summary>
        /// The one HttpClient, handed out for downloads so they share its headers and handler.
        /// </summary>
        public HttpClient Http => _http;

        /// <summary>
        /// An HLS playlist is recognised by ".m3u8" anywhere in its URL, in any case.
        /// </summary>
        public static bool IsHlsUrl(string url) => url != null && url.IndexOf(".m3u8", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Any path starting with "http" (which also matches "https") is used as-is; anything else
        /// is appended to BaseUrl, so relative paths must begin with "/". A non-2xx status throws
        /// HttpRequestException.
        /// </summary>
        private async Task<string> GetStringAsync(string path)
        {
            string url = path.StartsWith("http") ? path : BaseUrl + path;
            var response = await _http.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Serializes the payload with JsonHelper and posts it as UTF-8 application/json. Path
        /// handling and the throw on a non-2xx status match GetStringAsync.
        /// </summary>
        private async Task<string> PostJsonAsync(string path, object payload)
        {
            string url = path.StartsWith("http") ? path : BaseUrl + path;
            string json = JsonHelper.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // ---------------------------------------------------------
        // HOME FEED & SEARCH METHODS
        // ---------------------------------------------------------

        // Fetches /api/home and returns its sections.
        public async Task<List<HomeSectionItem>> GetHomeFeedAsync(bool forceRefresh = false)
        {
            // Serves the cache only when it holds sections; an empty or missing cache always
            // triggers a new request.
            if (!forceRefresh && _cachedHome != null && _cachedHome.Count > 0)
                return _cachedHome;

            // Request first page of the home tab
            string json = await GetStringAsync("/api/home?page=1&tabId=0");
            // The sections are read from data.operatingList, falling back to data.items. If both
            // are missing, opList stays null and the result is an empty list.
            var root = JsonHelper.ParseDict(json);
            var data = JsonHelper.Dict(root, "data");
            var opList = JsonHelper.Arr(data, "operatingList");
            if (opList == null) opList = JsonHelper.Arr(data, "items");

            var outList = new List<HomeSectionItem>();
            if (opList != null)
            {
                foreach (var opObj in opList)
                {
                    var opDict = opObj as Dictionary<string, object>;
                    if (opDict == null) continue;

                    var subjects = JsonHelper.Arr(opDict, "subjects");
                    // Sections without a subjects array, or with an empty one, are skipped before
                    // a HomeSectionItem is created.
                    if (subjects == null || subjects.Count == 0) continue;

                    // A section with no title is labelled "Featured".
                    var section = new HomeSectionItem { Title = JsonHelper.Str(opDict, "title", "Featured") };
                    foreach (var subObj in subjects)
                    {
                        var item = ParseMediaItem(subObj as Dictionary<string, object>);
                        if (item != null) section.Subjects.Add(item);
                    }
                    // A section whose subjects all failed to parse is dropped, so every returned
                    // section has at least one item.
                    if (section.Subjects.Count > 0) outList.Add(section);
                }
            }

            // Stored even when empty; the Count check at the top stops an empty result from being
            // served later.
            _cachedHome = outList;
            return outList;
        }

        // Filter/discover endpoint with subject type, genre, year, and sort.
        public async Task<List<MediaItem>> FilterCatalogAsync(int page, int subjectType, string genre, string year, string sort)
        {
            // pageSize is fixed at 24. genre, year and sort are sent exactly as given, including
            // null, and the server decides how to treat them.
            var payload = new Dictionary<string, object>
            {
                { "page", page },
                { "pageSize", 24 },
                { "subjectType", subjectType },
                { "genre", genre },
                { "year", year },
                { "sort", sort }
            };
            // HTTP failures are not caught here and reach the caller as exceptions.
            string json = await PostJsonAsync("/api/filter", payload);
            return ParseItemsList(json);
        }

        // Posts to /api/search and returns the matching items.
        public async Task<List<MediaItem>> SearchCatalogAsync(string keyword)
        {
            // Only the first page of 30 results is requested, with subjectType 0.
            var payload = new Dictionary<string, object>
            {
                { "keyword", keyword },
                { "page", 1 },
                { "perPage", 30 },
                { "subjectType", 0 }
            };
            string json = await PostJsonAsync("/api/search", payload);
            return ParseItemsList(json);
        }

        /// <summary>
        /// Shared by filter and search: items are read from data.items, non-object entries are
        /// skipped, and a missing array gives an empty list.
        /// </summary>
        private List<MediaItem> ParseItemsList(string json)
        {
            var root = JsonHelper.ParseDict(json);
            var data = JsonHelper.Dict(root, "data");
            var items = JsonHelper.Arr(data, "items");
            var list = new List<MediaItem>();
            if (items != null)
            {
                foreach (var obj in items)
                {
                    var item = ParseMediaItem(obj as Dictionary<string, object>);
                    if (item != null) list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null for a null dictionary, which callers use to skip entries that are not JSON
        /// objects.
        /// </summary>
        private MediaItem ParseMediaItem(Dictionary<string, object> d)
        {
            if (d == null) return null;
            string subjectId = JsonHelper.Str(d, "subjectId", "");
            // The id falls back from subjectId to id, and may end up empty.
            if (string.IsNullOrEmpty(subjectId)) subjectId = JsonHelper.Str(d, "id", "");

            string detailPath = JsonHelper.Str(d, "detailPath", "");
            // When detailPath is missing, the subject id stands in for it, so detail requests
            // still have a path to send.
            if (string.IsNullOrEmpty(detailPath)) detailPath = subjectId;

            string releaseDate = JsonHelper.Str(d, "releaseDate", "");
            // The year is the part before the first dash: "2023-05-01" gives "2023", "20231" gives
            // "2023", and "" gives "HD". A value starting with "-" gives an empty year.
            string year = releaseDate.Contains("-") ? releaseDate.Split('-')[0] : 
                          releaseDate.Length >= 4 ? releaseDate.Substring(0, 4) : "HD";

            // Missing ratings show as "7.5", missing titles as "Untitled", and missing subject
            // types as 1.
            return new MediaItem
            {
                SubjectId = subjectId,
                DetailPath = detailPath,
                Title = JsonHelper.Str(d, "title", "Untitled"),
                CoverUrl = JsonHelper.ExtractCover(d.ContainsKey("cover") ? d["cover"] : null),
                Rating = JsonHelper.Str(d, "imdbRatingValue", "7.5"),
                Year = year,
                SubjectType = JsonHelper.IntVal(d, "subjectType", 1)
            };
        }

        // ---------------------------------------------------------
        // DETAIL & RESOURCES METHODS
        // ---------------------------------------------------------

        public async Task<MediaDetail> GetDetailAsync(string detailPath, string subjectId)
        {
            // Null arguments are sent as empty strings, and both values are URL-escaped before
            // going into the query.
            string escPath = Uri.EscapeDataString(detailPath ?? "");
            string escId = Uri.EscapeDataString(subjectId ?? "");
            string json = await GetStringAsync($"/api/detail?detailPath={escPath}&subjectId={escId}");
            var root = JsonHelper.ParseDict(json);
            var data = JsonHelper.Dict(root, "data");
            // Returns null when the response has no data object, so callers must check before use.
            // HTTP errors throw instead.
            if (data == null) return null;

            string rd = JsonHelper.Str(data, "releaseDate", "");
            // Same year rule as ParseMediaItem, but the fallback for a short or missing date is
            // "2026" rather than "HD".
            string yr = rd.Contains("-") ? rd.Split('-')[0] : rd.Length >= 4 ? rd.Substring(0, 4) : "2026";

            // subjectId falls back to id, then to an empty string. detailPath falls back to the
            // argument, so the caller's path is kept when the response omits it.
            var detail = new MediaDetail
            {
                SubjectId = JsonHelper.Str(data, "subjectId", JsonHelper.Str(data, "id", "")),
                DetailPath = JsonHelper.Str(data, "detailPath", detailPath),
                Title = JsonHelper.Str(data, "title", "Untitled"),
                CoverUrl = JsonHelper.ExtractCover(data.ContainsKey("cover") ? data["cover"] : null),
                Description = JsonHelper.Str(data, "description", "Watch in HD on QUALALIN Stream Desktop."),
                Rating = JsonHelper.Str(data, "imdbRatingValue", "7.5"),
                Year = yr,
                Country = JsonHelper.Str(data, "countryName", "Global"),
                SubjectType = JsonHelper.IntVal(data, "subjectType", 1)
            };

            // Seasons & Episodes
            var seasonsArr = JsonHelper.Arr(data, "seasons");
            if (seasonsArr != null)
            {
                foreach (var sObj in seasonsArr)
                {
                    var sDict = sObj as Dictionary<string, object>;
                    if (sDict == null) continue;

                    // The season number comes from "se", then "seasonNumber", then defaults to 1.
                    int seNum = JsonHelper.IntVal(sDict, "se", JsonHelper.IntVal(sDict, "seasonNumber", 1));
                    var season = new SeasonData { SeasonNumber = seNum };

                    var epsArr = JsonHelper.Arr(sDict, "episodes");
                    // Episode numbers have three sources, tried in order: an episodes array, else
                    // a comma list in allEp, else a count from maxEp or episodeCount.
                    if (epsArr != null && epsArr.Count > 0)
                    {
                        foreach (var eObj in epsArr)
                        {
                            var eDict = eObj as Dictionary<string, object>;
                            // Each object adds "ep", else "episodeNumber", else 1. Numbers are not
                            // deduplicated, so two entries without numbers both add 1.
                            if (eDict != null)
                                season.Episodes.Add(JsonHelper.IntVal(eDict, "ep", JsonHelper.IntVal(eDict, "episodeNumber", 1)));
                        }
                    }
                    else
                    {
                        string allEp = JsonHelper.Str(sDict, "allEp", "");
                        if (!string.IsNullOrEmpty(allEp))
                        {
                            foreach (string e in allEp.Split(','))
                            {
                                int parsed;
                                // Non-numeric and non-positive parts are ignored: "1, 2,x,0,3"
                                // gives 1, 2, 3.
                                if (int.TryParse(e.Trim(), out parsed) && parsed > 0) season.Episodes.Add(parsed);
                            }
                        }
                        if (season.Episodes.Count == 0)
                        {
                            // The count fills 1..maxEp, so maxEp 4 gives 1, 2, 3, 4. A count of 0
                            // adds nothing.
                            int maxEp = JsonHelper.IntVal(sDict, "maxEp", JsonHelper.IntVal(sDict, "episodeCount", 0));
                            for (int e = 1; e <= maxEp; e++) season.Episodes.Add(e);
                        }
                    }

                    // Seasons that end with no episodes are left out of the detail.
                    if (season.Episodes.Count > 0) detail.Seasons.Add(season);
                }
            }

            // Dubs / Audio
            var dubs = JsonHelper.Arr(data, "dubs");
            if (dubs != null)
            {
                foreach (var dObj in dubs)
                {
                    var dDict = dObj as Dictionary<string, object>;
                    if (dDict == null) continue;
                    // The display name tries lanName, then name, then language, then "Audio".
                    // Language falls back to that name.
                    string lan = JsonHelper.Str(dDict, "lanName", "");
                    if (string.IsNullOrEmpty(lan)) lan = JsonHelper.Str(dDict, "name", JsonHelper.Str(dDict, "language", "Audio"));
                    string lang = JsonHelper.Str(dDict, "language", lan);
                    // An explicit "original" flag wins; without it, a name containing "original"
                    // in any case marks the original track.
                    bool orig = JsonHelper.BoolVal(dDict, "original", lan.ToLower().Contains("original"));

                    // Each dub keeps its own subjectId and detailPath, which may be empty when the
                    // response omits them.
                    detail.Dubs.Add(new DubData
                    {
                        Name = lan,
                        Language = lang,
                        IsOriginal = orig,
                        SubjectId = JsonHelper.Str(dDict, "subjectId", ""),
                        DetailPath = JsonHelper.Str(dDict, "detailPath", "")
                    });
                }
            }

            return detail;
        }

        public async Task<List<StreamResourceItem>> GetResourcesAsync(string subjectId, string detailPath, int se, int ep)
        {
            // The millisecond timestamp makes each resource URL different, so repeated requests
            // for the same episode do not share a URL.
            long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string url = string.Format("/api/resource?subjectId={0}&detailPath={1}&se={2}&ep={3}&t={4}",
                Uri.EscapeDataString(subjectId ?? ""), Uri.EscapeDataString(detailPath ?? ""), se, ep, t);
            string json = await GetStringAsync(url);
            var root = JsonHelper.ParseDict(json);
            var data = JsonHelper.Dict(root, "data");
            var list = JsonHelper.Arr(data, "list");

            var arr = new List<StreamResourceItem>();
            if (list != null)
            {
                foreach (var obj in list)
                {
                    var d = obj as Dictionary<string, object>;
                    if (d == null) continue;

                    // The stream address comes from "url", else "resourceLink". Entries with
                    // neither are dropped.
                    string streamUrl = JsonHelper.Str(d, "url", "");
                    if (string.IsNullOrEmpty(streamUrl)) streamUrl = JsonHelper.Str(d, "resourceLink", "");
                    if (string.IsNullOrEmpty(streamUrl)) continue;
                    // Relative links are made absolute against BaseUrl.
                    if (streamUrl.StartsWith("/")) streamUrl = BaseUrl + streamUrl;

                    // When no proxyUrl is given, one is built for http(s) links by escaping the
                    // whole stream URL into the fetch endpoint's source_url parameter. Other links
                    // keep an empty proxy.
                    string proxy = JsonHelper.Str(d, "proxyUrl", "");
                    if (string.IsNullOrEmpty(proxy) && streamUrl.StartsWith("http"))
                        proxy = BaseUrl + "/fetch?source_url=" + Uri.EscapeDataString(streamUrl);

                    // A missing resolution defaults to 720, labelled "720p". The "quality" text is
                    // used only when the resolution is 0 or negative.
                    int res = JsonHelper.IntVal(d, "resolution", 720);

                    arr.Add(new StreamResourceItem
                    {
                        Resolution = res,
                        QualityLabel = res > 0 ? res + "p" : JsonHelper.Str(d, "quality", "HD"),
                        Size = JsonHelper.LongVal(d, "size", 0),
                        Url = streamUrl,
                        ProxyUrl = proxy
                    });
                }
            }

            // Sort descending by resolution (1080p, 720p, 480p)
            arr.Sort((a, b) => b.Resolution.CompareTo(a.Resolution));
            // The list is sorted highest resolution first. List.Sort is not stable, so entries
            // with equal resolution may change order.
            return arr;
        }

        /// <summary>
        /// Every failure, HTTP or parsing, is swallowed. The method returns the tracks gathered
        /// before the failure, often an empty list.
        /// </summary>
        public async Task<List<CaptionTrackItem>> GetCaptionsAsync(string subjectId, string detailPath, int se, int ep)
        {
            var arr = new List<CaptionTrackItem>();
            try
            {
                string url = string.Format("/api/captions?subjectId={0}&detailPath={1}&se={2}&ep={3}",
                    Uri.EscapeDataString(subjectId ?? ""), Uri.EscapeDataString(detailPath ?? ""), se, ep);
                string json = await GetStringAsync(url);
                var root = JsonHelper.ParseDict(json);
                var data = JsonHelper.Dict(root, "data");
                var list = JsonHelper.Arr(data, "list");
                if (list != null)
                {
                    foreach (var obj in list)
                    {
                        var d = obj as Dictionary<string, object>;
                        if (d == null) continue;
                        string u = JsonHelper.Str(d, "url", "");
                        // Tracks without a URL are dropped. A missing label becomes "Subtitle" and
                        // a missing language "en".
                        if (!string.IsNullOrEmpty(u))
                        {
                            arr.Add(new CaptionTrackItem
                            {
                                Label = JsonHelper.Str(d, "label", "Subtitle"),
                                Lang = JsonHelper.Str(d, "lang", "en"),
                                Url = u
                            });
                        }
                    }
                }
            }
            catch { }
            return arr;
        }

        /// <summary>
        /// Takes an absolute URL with no BaseUrl handling and sets a User-Agent on this request
        /// only. A non-2xx status throws.
        /// </summary>
        private async Task<string> GetExternalStringAsync(string url, string ua = "Mozilla/5.0 (Linux; Android 14)")
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", ua);
            var response = await _http.SendAsync(req);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // ---------------------------------------------------------
        // LIVE WORLD SPORTS
        // ---------------------------------------------------------

        /// <summary>
        /// Fetches /api/sports/live; if that yields no events, falls back to the secondary sports JSON feed.
        /// Events are parsed together with their server lists.
        /// </summary>
        public async Task<List<SportEventItem>> GetLiveSportsAsync(bool forceRefresh = false)
        {
            // Same cache rule as the home feed: only a non-empty cached list is returned without
            // forceRefresh.
            if (!forceRefresh && _cachedSports != null && _cachedSports.Count > 0)
                return _cachedSports;

            var outList = new List<SportEventItem>();
            // Stays empty if the primary request fails, which makes ParseSportsJsonInto return at
            // once.
            string qualalinData = "";

            // 1. Primary QUALALIN source
            try
            {
                qualalinData = await GetStringAsync("/api/sports/live");
            }
            catch { }

            ParseSportsJsonInto(qualalinData, outList);

            // 2. Secondary fallback source
            if (outList.Count == 0)
            {
                try
                {
                    string json = await GetExternalStringAsync(WorldSportsJsonUrl, "Mozilla/5.0 (Linux; Android 14)");
                    ParseSportsJsonInto(json, outList);
                }
                catch { }
            }

            // Cached even when empty, but an empty cache is not served on the next call.
            _cachedSports = outList;
            return outList;
        }

        /// <summary>
        /// Reads two root shapes, a "list" array and a "matches" array. When both are present, both
        /// are appended to outList in that order.
        /// </summary>
        private void ParseSportsJsonInto(string json, List<SportEventItem> outList)
        {
            if (string.IsNullOrEmpty(json)) return;
            var root = JsonHelper.ParseDict(json);

            // Parse "list" (QUALALIN native format)
            var listArr = JsonHelper.Arr(root, "list");
            if (listArr != null)
            {
                foreach (var obj in listArr)
                {
                    var d = obj as Dictionary<string, object>;
                    if (d == null) continue;

                    // An event-level DRM key, from drm_key or drmKey, is passed down as the
                    // fallback for servers that carry no key of their own.
                    string drm = JsonHelper.Str(d, "drm_key", JsonHelper.Str(d, "drmKey", ""));
                    var streamLinks = JsonHelper.Arr(d, "streamLinks") ?? JsonHelper.Arr(d, "stream_links");
                    var servers = ParseServers(streamLinks, drm);

                    // Events with no usable server are skipped.
                    if (servers.Count > 0)
                    {
                        // IsLive matches "LIVE" anywhere in match_time, ignoring case, so "Live
                        // now" counts as live. A missing match_time reads as "LIVE".
                        string mt = JsonHelper.Str(d, "match_time", "LIVE");
                        outList.Add(new SportEventItem
                        {
                            Title = JsonHelper.Str(d, "title", JsonHelper.Str(d, "match_title", "Live Match")),
                            League = JsonHelper.Str(d, "league", "International Sports"),
                            IsLive = mt.ToUpper().Contains("LIVE"),
                            MatchTime = mt,
                            Servers = servers
                        });
                    }
                }
            }

            // Parse "matches" (secondary feed format)
            var matchesArr = JsonHelper.Arr(root, "matches");
            if (matchesArr != null)
            {
                foreach (var obj in matchesArr)
                {
                    var d = obj as Dictionary<string, object>;
                    if (d == null) continue;

                    var serverUrls = JsonHelper.Arr(d, "server_urls");
                    var servers = new List<StreamServerItem>();
                    if (serverUrls != null)
                    {
                        // Numbering counts only the URLs kept: ["a", "", "b"] gives "Server 1" and
                        // "Server 2".
                        int sIdx = 1;
                        foreach (var uRaw in serverUrls)
                        {
                            // Convert.ToString turns a null entry into an empty string, which the
                            // next check skips.
                            string u = Convert.ToString(uRaw);
                            if (!string.IsNullOrEmpty(u))
                            {
                                servers.Add(new StreamServerItem { Label = "Server " + sIdx++, Url = u });
                            }
                        }
                    }

                    if (servers.Count > 0)
                    {
                        string mt = JsonHelper.Str(d, "status_display", "LIVE");
                        // The title prefers "teams", then "title", then "Live Match".
                        string title = JsonHelper.Str(d, "teams", "");
                        if (string.IsNullOrEmpty(title)) title = JsonHelper.Str(d, "title", "Live Match");

                        outList.Add(new SportEventItem
                        {
                            Title = title,
                            League = JsonHelper.Str(d, "league", JsonHelper.Str(d, "sport", "Live Sports")),
                            IsLive = JsonHelper.Str(d, "status", "").ToLower() == "live" || mt.ToUpper() == "LIVE",
                            MatchTime = mt,
                            Servers = servers
                        });
                    }
                }
            }
        }

        // ---------------------------------------------------------
        // TV STREAMS (Bangla TV / Worldwide IPTV)
        // ---------------------------------------------------------

        /// <summary>
        /// Fetches TV channels with fallback:
        ///   Tier 1 – M3U playlist
        ///   Tier 2 – API /api/tv/channels
        /// </summary>
        public async Task<List<TvChannelItem>> GetLiveTvAsync(bool forceRefresh = false)
        {
            // Same cache rule as the other feeds.
            if (!forceRefresh && _cachedTv != null && _cachedTv.Count > 0)
                return _cachedTv;

            var outList = new List<TvChannelItem>();

            // ── Tier 1: M3U playlist ─────────────────────────────────────────
            try
            {
                // Tier 1 downloads the playlist with a mobile User-Agent. Any failure leaves
                // outList empty and moves on to tier 2.
                string m3uContent = await GetExternalStringAsync(
                    AndroidTvM3uUrl,
                    "Mozilla/5.0 (Linux; Android 14)");
                var m3uChannels = ParseM3uPlaylist(m3uContent);
                // The playlist result is used only if it produced at least one channel.
                if (m3uChannels.Count > 0)
                    outList = m3uChannels;
            }
            catch { }

            // ── Tier 2: API channel list ─────────────────────────────────────
            if (outList.Count == 0)
            {
                // Tier 2 runs only when the playlist gave nothing. Its channels take servers from
                // "servers" or "streamLinks", with no fallback DRM key.
                try
                {
                    string json = await GetStringAsync("/api/tv/channels");
                    var root = JsonHelper.ParseDict(json);
                    var listArr = JsonHelper.Arr(root, "list");
                    if (listArr != null)
                    {
                        foreach (var obj in listArr)
                        {
                            var d = obj as Dictionary<string, object>;
                            if (d == null) continue;

                            var serverArr = JsonHelper.Arr(d, "servers") ?? JsonHelper.Arr(d, "streamLinks");
                            var servers = ParseServers(serverArr, "");
                            // Channels without a usable server are skipped.
                            if (servers.Count > 0)
                            {
                                outList.Add(new TvChannelItem
                                {
                                    Id = JsonHelper.Str(d, "id", ""),
                                    Name = JsonHelper.Str(d, "name", "Live TV"),
                                    Logo = JsonHelper.Str(d, "logo", ""),
                                    Category = JsonHelper.Str(d, "category", "General"),
                                    Servers = servers
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // An empty result does not overwrite a previously cached channel list.
            if (outList.Count > 0) _cachedTv = outList;
            return outList;
        }

        /// <summary>
        /// Finds attr="..." in any case and returns the trimmed value between the quotes. A missing
        /// attribute or an empty value gives "". For example, group-title="News" gives "News".
        /// </summary>
        private static string ExtractM3uAttr(string line, string attr)
        {
            string prefix = attr + "=\"";
            int start = line.IndexOf(prefix, System.StringComparison.OrdinalIgnoreCase);
            if (start < 0) return "";
            int valueStart = start + prefix.Length;
            int valueEnd = line.IndexOf('"', valueStart);
            if (valueEnd <= valueStart) return "";
            return line.Substring(valueStart, valueEnd - valueStart).Trim();
        }

        /// <summary>
        /// Parses the standard EXTINF M3U playlist format.
        /// EXTINF attributes: group-title (category), tvg-logo (icon), tvg-name (display name).
        /// Entries with the same name are merged into one channel with several servers.
        /// </summary>
        private static List<TvChannelItem> ParseM3uPlaylist(string content)
        {
            // Empty or null content gives an empty list.
            var outList = new List<TvChannelItem>();
            if (string.IsNullOrEmpty(content)) return outList;

            // Blank lines are removed during the split, and "\r\n" is listed first so a CRLF pair
            // counts as one break.
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            var rawChannels = new List<RawM3uCh>();

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Only #EXTINF lines start an entry. Other lines are skipped here unless the inner
                // loop takes them as a URL.
                if (!line.StartsWith("#EXTINF", System.StringComparison.OrdinalIgnoreCase)) continue;

                string category = ExtractM3uAttr(line, "group-title");
                if (string.IsNullOrEmpty(category)) category = "General";

                string logoUrl = ExtractM3uAttr(line, "tvg-logo");
                string tvgName = ExtractM3uAttr(line, "tvg-name");

                // Extract display name from after the last comma
                int lastComma = line.LastIndexOf(',');
                string lineTitle = (lastComma >= 0 && lastComma + 1 < line.Length)
                    ? line.Substring(lastComma + 1).Trim() : "";

                // The name prefers tvg-name, then the text after the comma, then "Live Channel".
                string channelName = !string.IsNullOrEmpty(tvgName) ? tvgName
                    : !string.IsNullOrEmpty(lineTitle) ? lineTitle : "Live Channel";

                // Next non-comment, non-empty line is the stream URL
                string streamUrl = "";
                // Scans ahead for the first line that is not a "#" line and takes it as the URL.
                // Setting i to j stops the outer loop from reading that line again.
                for (int j = i + 1; j < lines.Length; j++)
                {
                    string next = lines[j].Trim();
                    if (!string.IsNullOrEmpty(next) && !next.StartsWith("#"))
                    {
                        streamUrl = next;
                        i = j;
                        break;
                    }
                }

                // An entry with no following URL, for example at the end of the file, is dropped.
                if (!string.IsNullOrEmpty(streamUrl))
                    rawChannels.Add(new RawM3uCh { Name = channelName, Logo = logoUrl, Category = category, Url = streamUrl });
            }

            // Group sources by name, merging backup URLs into servers list
            var grouped = new Dictionary<string, List<RawM3uCh>>();
            var order = new List<string>();
            foreach (var rc in rawChannels)
            {
                string key = rc.Name.ToLower().Trim();
                if (!grouped.TryGetValue(key, out var list))
                {
                    list = new List<RawM3uCh>();
                    grouped[key] = list;
                    order.Add(key);
                }
                list.Add(rc);
            }

            foreach (var key in order)
            {
                var sourcesList = grouped[key];
                // The first entry in a group supplies the channel name, Id and default category.
                var first = sourcesList[0];
                string bestLogo = "";
                string bestCat = first.Category;
                var urlsSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                var servers = new List<StreamServerItem>();

                foreach (var src in sourcesList)
                {
                    // The logo is the first non-empty one in the group.
                    if (string.IsNullOrEmpty(bestLogo) && !string.IsNullOrEmpty(src.Logo))
                        bestLogo = src.Logo;
                    // The category is the last one that is neither General nor Backup, compared
                    // without case. For ["General", "Sports", "Backup"] it becomes "Sports". If
                    // none qualifies, the first entry's category stays.
                    if (!string.IsNullOrEmpty(src.Category) && !src.Category.Equals("Backup", System.StringComparison.OrdinalIgnoreCase) && !src.Category.Equals("General", System.StringComparison.OrdinalIgnoreCase))
                        bestCat = src.Category;

                    string u = src.Url.Trim();
                    // URLs are deduplicated without regard to case, and labels are numbered by
                    // position among the kept URLs, so duplicates leave no gaps.
                    if (!string.IsNullOrEmpty(u) && urlsSet.Add(u))
                    {
                        servers.Add(new StreamServerItem
                        {
                            Label = "Server " + (servers.Count + 1),
                            Url = u
                        });
                    }
                }

                if (servers.Count > 0)
                {
                    outList.Add(new TvChannelItem
                    {
                        Id = first.Name.GetHashCode().ToString(),
                        Name = first.Name,
                        Logo = bestLogo,
                        Category = bestCat,
                        Servers = servers
                    });
                }
            }

            return outList;
        }

        /// <summary>
        /// One playlist entry before grouping by name.
        /// </summary>
        private class RawM3uCh
        {
            public string Name;
            public string Logo;
            public string Category;
            public string Url;
        }

        /// <summary>
        /// Shared by sports events and API TV channels. A null array gives an empty list, and
        /// entries that are not objects or have no url are skipped.
        /// </summary>
        private List<StreamServerItem> ParseServers(ArrayList arr, string fallbackDrm)
        {
            var servers = new List<StreamServerItem>();
            if (arr == null) return servers;

            int ctr = 1;
            foreach (var sObj in arr)
            {
                var sDict = sObj as Dictionary<string, object>;
                if (sDict == null) continue;

                string u = JsonHelper.Str(sDict, "url", "");
                if (string.IsNullOrEmpty(u)) continue;

                // The key is taken from licenseKey, then license_key, then drm_key, then the
                // event-level fallback, which may be "".
                string drm = JsonHelper.Str(sDict, "licenseKey", JsonHelper.Str(sDict, "license_key", JsonHelper.Str(sDict, "drm_key", fallbackDrm)));

                var headers = new Dictionary<string, string>();
                var hDict = JsonHelper.Dict(sDict, "headers");
                if (hDict != null)
                {
                    foreach (var kvp in hDict)
                    {
                        // Null header values are left out, and other values are converted to
                        // strings.
                        if (kvp.Value != null) headers[kvp.Key] = Convert.ToString(kvp.Value);
                    }
                }

                servers.Add(new StreamServerItem
                {
                    Label = JsonHelper.Str(sDict, "label", "Server " + ctr),
                    Url = u,
                    LicenseKey = drm,
                    Headers = headers
                });
                ctr++;
            }
            return servers;
        }

        // ---------------------------------------------------------
        // REFERRALS, VIP, ADS & TRACKING
        // ---------------------------------------------------------

        public async Task<VipStatus> SyncReferralAsync()
        {
            // Sends the device id and model. The server answers with the current premium state for
            // that device.
            var payload = new Dictionary<string, object>
            {
                { "device_id", _deviceId },
                { "device_model", _deviceModel }
            };
            // HTTP failures propagate to the caller.
            string json = await PostJsonAsync("/api/referral/sync", payload);
            var root = JsonHelper.ParseDict(json);

            // Fields are read from the response root, not from a data object. A missing referral
            // code shows as "------", and missing numbers as 0.
            return new VipStatus
            {
                IsPremium = JsonHelper.BoolVal(root, "is_premium", false),
                ReferralCode = JsonHelper.Str(root, "referral_code", "------"),
                DaysLeft = JsonHelper.IntVal(root, "premium_days_left", 0),
                TotalReferrals = JsonHelper.IntVal(root, "total_referrals", 0)
            };
        }

        public async Task<string> ClaimReferralAsync(string code)
        {
            // The code is sent as entered, with no trimming or case change.
            var payload = new Dictionary<string, object>
            {
                { "device_id", _deviceId },
                { "referral_code", code },
                { "device_model", _deviceModel }
            };
            string json = await PostJsonAsync("/api/referral/claim", payload);
            var root = JsonHelper.ParseDict(json);
            // Only code 0 counts as success. A missing code defaults to 1, which gives an error
            // result.
            int code_val = JsonHelper.IntVal(root, "code", 1);
            if (code_val == 0)
            {
                // The result is a string prefixed "OK:" or "ERR:" followed by the server's message
                // or error, or a default text. HTTP failures throw instead of returning "ERR:".
                return "OK:" + JsonHelper.Str(root, "message", "3 Days Free VIP activated!");
            }
            return "ERR:" + JsonHelper.Str(root, "error", "Could not claim code.");
        }

        public async Task<AdConfigData> GetAdConfigAsync()
        {
            // Not wrapped in try/catch, so network and status errors reach the caller.
            string json = await GetStringAsync("/api/ad/config");
            var root = JsonHelper.ParseDict(json);

            var cfg = new AdConfigData
            {
                Enabled = JsonHelper.BoolVal(root, "enabled", true),
                SponsorUrl = JsonHelper.Str(root, "sponsor_url", "https://sponsor.example/zone"),
                DurationSeconds = Math.Max(3, JsonHelper.IntVal(root, "duration_clicked", JsonHelper.IntVal(root, "duration", 10))),
                PlaybackIntervalMinutes = Math.Max(1, JsonHelper.IntVal(root, "playback_interval_minutes", 25)),
                DialogTitle = JsonHelper.Str(root, "dialog_title", "VIP Sponsor Center"),
                DialogMessage = JsonHelper.Str(root, "dialog_message", "Support QUALALIN Stream! Open sponsor or wait for the countdown.")
            };

            // Each placement is keyed by its JSON property name. Non-object values are ignored,
            // and the per-placement interval is not clamped, unlike the global one.
            var placements = JsonHelper.Dict(root, "placements");
            if (placements != null)
            {
                foreach (var kvp in placements)
                {
                    var pDict = kvp.Value as Dictionary<string, object>;
                    if (pDict != null)
                    {
                        cfg.Placements[kvp.Key] = new AdPlacementCfg
                        {
                            Enabled = JsonHelper.BoolVal(pDict, "enabled", true),
                            Url = JsonHelper.Str(pDict, "url", ""),
                            IntervalMinutes = JsonHelper.IntVal(pDict, "interval_minutes", 25)
                        };
                    }
                }
            }

            return cfg;
        }

        public async Task<NoticePopupData> GetPopupNoticeAsync()
        {
            // Any failure returns null. A successful response without "enabled" returns data with
            // Enabled false, so callers must handle both.
            try
            {
                string json = await GetStringAsync("/api/app/popup");
                var root = JsonHelper.ParseDict(json);
                return new NoticePopupData
                {
                    Enabled = JsonHelper.BoolVal(root, "enabled", false),
                    Title = JsonHelper.Str(root, "title", ""),
                    Message = JsonHelper.Str(root, "message", ""),
                    ActionUrl = JsonHelper.Str(root, "action_url", ""),
                    ButtonText = JsonHelper.Str(root, "button_text", "Open")
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns at once after queuing the post on the thread pool. Errors are swallowed and
        /// never reported, and a null title is sent as "PC Media".
        /// </summary>
        public void RecordAdEventFireAndForget(string eventType, string title)
        {
            Task.Run(async () =>
            {
                try
                {
                    var payload = new Dictionary<string, object>
                    {
                        { "event", eventType },
                        { "device_id", _deviceId },
                        { "device_model", _deviceModel },
                        { "video_title", title ?? "PC Media" }
                    };
                    await PostJsonAsync("/api/ad/event", payload);
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs on the thread pool and swallows all errors. When isWatching is false, the title and
        /// detail path are sent as empty strings whatever was passed.
        /// </summary>
        public void SendHeartbeatFireAndForget(string title, string detailPath, bool isWatching)
        {
            Task.Run(async () =>
            {
                try
                {
                    // is_watching is sent as the string "1" or "0", not as a JSON boolean.
                    var payload = new Dictionary<string, object>
                    {
                        { "device_id", _deviceId },
                        { "device_model", _deviceModel },
                        { "os_version", _osVersion },
                        { "app_version", $"{AppVersion} (Desktop)" },
                        { "current_watching", isWatching ? (title ?? "") : "" },
                        { "detail_path", isWatching ? (detailPath ?? "") : "" },
                        { "is_watching", isWatching ? "1" : "0" }
                    };
                    await PostJsonAsync("/api/app/heartbeat", payload);
                }
                catch { }
            });
        }
    }
}
