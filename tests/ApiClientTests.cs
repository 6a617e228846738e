/*
 * ApiClient against the local TestServer: one test per job the client serves, called as the
 * program calls it, then its fallbacks, clamps and error paths. Each test uses its own device id,
 * so its answers and recorded requests are its own.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PelnoNo.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test method, so each test gets a
        /// fresh device id here.
        /// </summary>
        private readonly string _dev = Guid.NewGuid().ToString("N");
        private readonly ApiClient _api;

        /// <summary>
        /// The client carries this id into request bodies; the referral and heartbeat tests read it
        /// back as device_id.
        /// </summary>
        public ApiClientTests() { _api = new ApiClient(_dev); }

        /// <summary>
        /// Installs a canned body and status for one path under this test's device id; the status
        /// defaults to 200 when omitted.
        /// </summary>
        private void Set(string path, string body, int status = 200) => TestServer.Set(_dev, path, body, status);
        /// <summary>
        /// Requests TestServer recorded for this device and path; Last() below is taken as the most
        /// recent one.
        /// </summary>
        private System.Collections.Generic.List<Req> Sent(string path) => TestServer.Requests(_dev, path);
        /// <summary>
        /// Turns a recorded request body into a dictionary so JsonHelper.IntVal and Str can check
        /// single fields.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> Body(Req r) => JsonHelper.ParseDict(r.Body);

        [Fact]
        public async Task HomeSections_OperatingListOrItems_EmptyDropped_CachedUntilForced()
        {
            Set("/api/home", "{'data':{'operatingList':[]}}");
            Assert.Empty(await _api.GetHomeFeedAsync());
            // The rows 'Empty' (empty subjects), 'None' (no subjects key), 'Junk' (only a number)
            // and the bare 7 are all expected to be dropped. The untitled row with subject id '2'
            // is expected to survive.
            Set("/api/home", "{'data':{'operatingList':[{'title':'Top','subjects':[{'subjectId':'1','title':'A'}]}," +
                "{'title':'Empty','subjects':[]},{'title':'None'},{'title':'Junk','subjects':[5]},{'subjects':[{'id':'2'}]},7]}}");
            var home = await _api.GetHomeFeedAsync(); // an empty cache is not served
            // The untitled row comes back titled "Featured", after "Top", so row order is kept.
            Assert.Equal(new[] { "Top", "Featured" }, home.Select(s => s.Title));
            Assert.Equal("A", home[0].Subjects.Single().Title);
            Set("/api/home", "{'data':{'items':[{'title':'Other','subjects':[{'id':'3'}]}]}}");
            // The canned body has changed, yet the same list instance comes back, and only two
            // requests reached /api/home, so a non-empty feed is served from the cache.
            Assert.Same(home, await _api.GetHomeFeedAsync());
            Assert.Equal(2, Sent("/api/home").Count);
            // Passing true skips the cache. This body uses 'items' instead of 'operatingList' and
            // 'id' instead of 'subjectId', and both shapes are expected to be read.
            var forced = await _api.GetHomeFeedAsync(true);
            Assert.Equal("Other", forced.Single().Title);
            Assert.Equal("3", forced[0].Subjects[0].SubjectId);
            // The forced request still asks for page 1 and tabId 0.
            var q = Sent("/api/home").Last().Query;
            Assert.Equal("1", q["page"]);
            Assert.Equal("0", q["tabId"]);
        }

        [Fact]
        public async Task Filter_PostsPageSizeTypeGenreYearSort()
        {
            Set("/api/filter", "{'data':{'items':[{'subjectId':'9','title':'F','subjectType':2}]}}");
            // The criteria go out as a POST JSON body, not as a query string. pageSize is not an
            // argument: the client always sends 24.
            var items = await _api.FilterCatalogAsync(2, 2, "Action", "2020", "rating");
            Assert.Equal("F", items.Single().Title);
            Assert.Equal(2, items[0].SubjectType);
            var r = Sent("/api/filter").Single();
            Assert.Equal("POST", r.Method);
            var b = Body(r);
            Assert.Equal(2, JsonHelper.IntVal(b, "page", 0));
            Assert.Equal(24, JsonHelper.IntVal(b, "pageSize", 0));
            Assert.Equal(2, JsonHelper.IntVal(b, "subjectType", 0));
            Assert.Equal("Action", JsonHelper.Str(b, "genre", null));
            Assert.Equal("2020", JsonHelper.Str(b, "year", null));
            Assert.Equal("rating", JsonHelper.Str(b, "sort", null));
        }

        [Fact]
        public async Task Search_SendsKeyword_ParsesCoverYearAndIdFallbacks()
        {
            // There are four entries: a full one; one that has only 'id', a cover object and an
            // odd date; one with a numeric cover; and a bare 7.
            Set("/api/search", "{'data':{'items':[" +
                "{'subjectId':'s1','detailPath':'p1','title':'A','cover':'/img/a.jpg','releaseDate':'2023-05-01','imdbRatingValue':8.1,'subjectType':2}," +
                "{'id':'s2','cover':{'url':'/img/b.jpg'},'releaseDate':'20191'},{'cover':5},7]}}");
            var items = await _api.SearchCatalogAsync("star wars");
            Assert.Equal("star wars", JsonHelper.Str(Body(Sent("/api/search").Single()), "keyword", null));
            // Only the bare 7 is dropped. The entry holding just {'cover':5} is kept and gets
            // defaults.
            Assert.Equal(3, items.Count);
            // A numeric rating 8.1 becomes the string "8.1", and the year is the first four
            // characters of '2023-05-01'.
            Assert.Equal(new[] { "s1", "p1", "A", "/img/a.jpg", "8.1", "2023" },
                new[] { items[0].SubjectId, items[0].DetailPath, items[0].Title, items[0].CoverUrl, items[0].Rating, items[0].Year });
            // 'id' fills both SubjectId and DetailPath, the cover is read from its 'url' property,
            // and '20191' gives the year "2019".
            Assert.Equal(new[] { "s2", "s2", "/img/b.jpg", "2019" }, new[] { items[1].SubjectId, items[1].DetailPath, items[1].CoverUrl, items[1].Year });
            // With no fields, defaults appear: title "Untitled", rating "7.5", year "HD", subject
            // type 1, and an empty cover for a non-string, non-object value.
            Assert.Equal(new[] { "", "Untitled", "", "7.5", "HD" }, new[] { items[2].SubjectId, items[2].Title, items[2].CoverUrl, items[2].Rating, items[2].Year });
            Assert.Equal(1, items[2].SubjectType);
        }

        [Fact]
        public async Task Detail_SeasonsFromEpisodesAllEpMaxEp_OriginalDub_NullWithoutData()
        {
            // The seasons take their episode numbers from several sources. Season 1 uses its
            // episodes list (ep or episodeNumber), giving 1,2. Season 2 uses seasonNumber and
            // allEp, where '1, 2,x,0,3' keeps 1,2,3. Season 3 uses maxEp 4, giving 1..4. Season 4,
            // with maxEp 0, is dropped. Season 5 has no usable number in allEp, so episodeCount 2
            // gives 1,2.
            Set("/api/detail", "{'data':{'id':'55','title':'Show','releaseDate':'','seasons':[" +
                "{'se':1,'episodes':[{'ep':1},{'episodeNumber':2}]},{'seasonNumber':2,'allEp':'1, 2,x,0,3'}," +
                "{'se':3,'maxEp':4},{'se':4,'maxEp':0},{'se':5,'allEp':'x','episodeCount':2}]," +
                "'dubs':[{'lanName':'English (Original)','subjectId':'55','detailPath':'p-en'},{'name':'Hindi','language':'hi','original':false},{'language':'fr'}]}}");
            // The path holds a space and a slash and must arrive unchanged as one query value.
            var d = await _api.GetDetailAsync("show one/x", "55");
            var q = Sent("/api/detail").Single().Query;
            Assert.Equal("show one/x", q["detailPath"]);
            Assert.Equal("55", q["subjectId"]);
            // The response has no detailPath, so the one passed in is kept. The id comes from
            // 'id'.
            Assert.Equal(new[] { "55", "show one/x", "2026" }, new[] { d.SubjectId, d.DetailPath, d.Year });
            Assert.True(d.IsSeries);
            Assert.Equal(new[] { 1, 2, 3, 5 }, d.Seasons.Select(s => s.SeasonNumber));
            Assert.Equal(new[] { "1,2", "1,2,3", "1,2,3,4", "1,2" }, d.Seasons.Select(s => string.Join(",", s.Episodes)));
            // A dub without a language shows its name as language; one without a name shows its
            // language as name. Missing ids and paths come back empty.
            Assert.Equal(new[] { "English (Original)|English (Original)|True|55|p-en", "Hindi|hi|False||", "fr|fr|False||" },
                d.Dubs.Select(x => string.Join("|", x.Name, x.Language, x.IsOriginal, x.SubjectId, x.DetailPath)));
            // A body without data gives null rather than an exception.
            Set("/api/detail", "{'code':1}");
            Assert.Null(await _api.GetDetailAsync("gone", "1"));
        }

        [Fact]
        public async Task Resources_LinkFallback_AbsoluteUrls_DefaultProxy_HighestFirst()
        {
            // There are five links: a relative one with a size over the int range; an absolute one
            // with its own proxy; an rtmp one without resolution; one with no URL at all; and one
            // with resolution 0 and quality 'SD'.
            Set("/api/resource", "{'data':{'list':[{'resourceLink':'/media/a.mp4','resolution':480,'size':5000000000}," +
                "{'url':'http://127.0.0.1:9/x.m3u8','resolution':1080,'proxyUrl':'http://127.0.0.1:9/px'}," +
                "{'url':'rtmp://127.0.0.1:9/live'},{'resolution':360},{'url':'/media/s.mp4','resolution':0,'quality':'SD'}]}}");
            var res = await _api.GetResourcesAsync("7", "p 1", 1, 2);
            var q = Sent("/api/resource").Single().Query;
            Assert.Equal(new[] { "7", "p 1", "1", "2" }, new[] { q["subjectId"], q["detailPath"], q["se"], q["ep"] });
            // In tests the client's base URL is the TestServer address, so relative links resolve
            // against it.
            Assert.Equal(TestServer.Url, ApiClient.BaseUrl);
            // The entry with no URL is dropped. The rtmp entry, with no resolution, is labelled
            // 720p. Resolution 0 falls back to the quality text and sorts last, below 480p.
            Assert.Equal(new[] { "1080p", "720p", "480p", "SD" }, res.Select(r => r.QualityLabel));
            Assert.Equal("http://127.0.0.1:9/px", res[0].ProxyUrl);
            // The rtmp link gets no proxy URL.
            Assert.Equal("", res[1].ProxyUrl);
            Assert.Equal(TestServer.Url + "/media/a.mp4", res[2].Url);
            // A relative http link is made absolute, and its default proxy is the base URL's
            // /fetch with the escaped absolute URL as source_url.
            Assert.Equal(TestServer.Url + "/fetch?source_url=" + Uri.EscapeDataString(res[2].Url), res[2].ProxyUrl);
            Assert.Equal(5000000000L, res[2].Size);
        }

        [Fact]
        public async Task Captions_ParsedOrEmptyOnFailure()
        {
            // An entry without a URL is dropped. A missing label becomes "Subtitle" and a missing
            // lang becomes "en".
            Set("/api/captions", "{'data':{'list':[{'url':'/s/fr.vtt','lang':'fr','label':'French'},{'label':'no url'},{'url':'/s/x.vtt'}]}}");
            var caps = await _api.GetCaptionsAsync("7", "p", 1, 1);
            Assert.Equal(new[] { "French|fr|/s/fr.vtt", "Subtitle|en|/s/x.vtt" }, caps.Select(c => c.Label + "|" + c.Lang + "|" + c.Url));
            // A 500 with a non-JSON body yields an empty list instead of a throw.
            Set("/api/captions", "oops", 500);
            Assert.Empty(await _api.GetCaptionsAsync("7", "p", 1, 1));
        }

        [Fact]
        public async Task Sports_FallbackFeedOnlyWhenFirstGivesNone()
        {
            // The event-level drm_key is the license key for servers without one, and a server's
            // own license_key wins over it. A header with a null value is dropped, as are a link
            // without a URL and an event without links. Unlabelled links become "Server n".
            Set("/api/sports/live", "{'list':[{'title':'A v B','match_time':'Live now','drm_key':'k1','streamLinks':[{'url':'u1'}," +
                "{'url':'u2','license_key':'k2','headers':{'Referer':'r','X':null}},{'label':'none'}]},{'title':'No servers','streamLinks':[]}]}");
            Set("/sports-feed", "{'matches':[{'teams':'C v D','status':'live','server_urls':['a','','b']}]}");
            var ev = (await _api.GetLiveSportsAsync()).Single();
            // The primary feed produced an event, so the fallback feed is never requested.
            Assert.Empty(Sent("/sports-feed"));
            Assert.True(ev.IsLive);
            Assert.Equal(new[] { "Server 1|u1|k1|0", "Server 2|u2|k2|1" }, ev.Servers.Select(s => s.Label + "|" + s.Url + "|" + s.LicenseKey + "|" + s.Headers.Count));
            // With the primary endpoint failing, the forced call is expected to read the fallback
            // feed once.
            Set("/api/sports/live", "down", 500);
            var fb = (await _api.GetLiveSportsAsync(true)).Single();
            Assert.Single(Sent("/sports-feed"));
            Assert.Equal("C v D", fb.Title);
            Assert.True(fb.IsLive);
            // The empty server URL is skipped, and numbering counts only the kept URLs: 'a' is
            // Server 1 and 'b' is Server 2.
            Assert.Equal(new[] { "Server 1|a", "Server 2|b" }, fb.Servers.Select(s => s.Label + "|" + s.Url));
        }

        [Fact]
        public async Task Tv_M3uNamesMergedServersCategoryLogo_ChannelApiWhenPlaylistFails()
        {
            // The playlist mixes CRLF and LF line endings, a blank line, an #EXTVLCOPT line and a
            // trailing #EXTINF with no URL ('Dangling'). Entries merge into one channel by
            // tvg-name or, failing that, by the name after the comma, ignoring case and
            // surrounding spaces.
            Set("/m3u", "#EXTM3U\n#EXTINF:-1 group-title='General' tvg-logo='',News One\nhttp://127.0.0.1:9/a.m3u8\n\n" +
                "#EXTINF:-1 tvg-name='News One' group-title='Sports' tvg-logo='/l1.png',Other\r\n#EXTVLCOPT:x\r\nhttp://127.0.0.1:9/b.m3u8\n" +
                "#EXTINF:-1 group-title='Backup',news one \nHTTP://127.0.0.1:9/A.m3u8\n#EXTINF:-1,Solo\nhttp://127.0.0.1:9/s\n#EXTINF:-1,Dangling\n");
            // This channel list is the fallback source, used only when the playlist fails.
            Set("/api/tv/channels", "{'list':[{'id':'7','name':'Api Ch','category':'News','servers':[{'url':'http://127.0.0.1:9/c'}]},{'name':'NoSrv','servers':[]}]}");
            var tv = await _api.GetLiveTvAsync();
            Assert.Empty(Sent("/api/tv/channels"));
            // 'News One' ends up with category Sports, not General or Backup, and with the first
            // non-empty logo. Solo, which has no group-title, gets "General". 'Dangling' is
            // absent.
            Assert.Equal(new[] { "News One|Sports|/l1.png", "Solo|General|" }, tv.Select(c => c.Name + "|" + c.Category + "|" + c.Logo));
            // The Backup URL differs from the first URL only in case, so it adds no third server.
            Assert.Equal(new[] { "Server 1|http://127.0.0.1:9/a.m3u8", "Server 2|http://127.0.0.1:9/b.m3u8" }, tv[0].Servers.Select(s => s.Label + "|" + s.Url));
            // Once the playlist returns 404, the forced call reads the channel API. The channel
            // without servers is dropped.
            Set("/m3u", "gone", 404);
            var api = (await _api.GetLiveTvAsync(true)).Single();
            Assert.Equal("7|Api Ch|News|http://127.0.0.1:9/c", api.Id + "|" + api.Name + "|" + api.Category + "|" + api.Servers.Single().Url);
        }

        [Fact]
        public async Task Referral_SyncAndClaim_OkOrErr()
        {
            // total_referrals arrives as the string '3' and is still read as 3. A missing
            // premium_days_left gives 0.
            Set("/api/referral/sync", "{'is_premium':false,'referral_code':'AB12','total_referrals':'3'}");
            var vip = await _api.SyncReferralAsync();
            Assert.Equal(_dev, JsonHelper.Str(Body(Sent("/api/referral/sync").Single()), "device_id", null));
            Assert.Equal("False|AB12|0|3", string.Join("|", vip.IsPremium, vip.ReferralCode, vip.DaysLeft, vip.TotalReferrals));
            Set("/api/referral/claim", "{'code':0,'message':'Done'}");
            // A code of 0 turns the message into "OK:" plus the text. The referral code is sent
            // exactly as given, untrimmed.
            Assert.Equal("OK:Done", await _api.ClaimReferralAsync(" ab12 "));
            Assert.Equal(" ab12 ", JsonHelper.Str(Body(Sent("/api/referral/claim").Single()), "referral_code", null));
            // A non-zero code gives "ERR:" plus the server's error. An empty object falls back to
            // a fixed error text.
            Set("/api/referral/claim", "{'code':5,'error':'Not valid'}");
            Assert.Equal("ERR:Not valid", await _api.ClaimReferralAsync("X"));
            Set("/api/referral/claim", "{}");
            Assert.Equal("ERR:Could not claim code.", await _api.ClaimReferralAsync("X"));
        }

        [Fact]
        public async Task AdConfig_ClampsAndPlacements()
        {
            // Several values need checking. A string '0' disables ads. duration_clicked 2 takes
            // precedence over duration 30 and is raised to the minimum of 3. A global interval of
            // 0 is raised to 1. The placement 'bad' is not an object and is dropped.
            Set("/api/ad/config", "{'enabled':'0','duration_clicked':2,'duration':30,'playback_interval_minutes':0," +
                "'placements':{'pre_roll':{'enabled':false,'url':'/go','interval_minutes':0},'mid':{},'bad':5}}");
            var c = await _api.GetAdConfigAsync();
            Assert.Equal("False|3|1", string.Join("|", c.Enabled, c.DurationSeconds, c.PlaybackIntervalMinutes));
            // An empty placement defaults to enabled, an empty URL and a 25-minute interval. A
            // placement interval of 0 stays 0, unlike the global interval.
            Assert.Equal(new[] { "mid|True||25", "pre_roll|False|/go|0" },
                c.Placements.OrderBy(p => p.Key).Select(p => string.Join("|", p.Key, p.Value.Enabled, p.Value.Url, p.Value.IntervalMinutes)));
            // With only duration present, it becomes DurationSeconds. Everything else keeps the
            // AdConfigData defaults, with a 25-minute interval and no placements.
            Set("/api/ad/config", "{'duration':45}");
            var d = await _api.GetAdConfigAsync();
            var def = new AdConfigData();
            Assert.Equal(string.Join("|", true, 45, 25, def.SponsorUrl, def.DialogTitle, 0),
                string.Join("|", d.Enabled, d.DurationSeconds, d.PlaybackIntervalMinutes, d.SponsorUrl, d.DialogTitle, d.Placements.Count));
        }

        [Fact]
        public async Task Popup_ParsedOrNullOnFailure()
        {
            Set("/api/app/popup", "{'enabled':true,'title':'T','message':'M','action_url':'/a'}");
            var p = await _api.GetPopupNoticeAsync();
            // With no button text in the response, ButtonText is "Open".
            Assert.Equal("True|T|M|/a|Open", string.Join("|", p.Enabled, p.Title, p.Message, p.ActionUrl, p.ButtonText));
            // A 503 gives null rather than an exception.
            Set("/api/app/popup", "err", 503);
            Assert.Null(await _api.GetPopupNoticeAsync());
        }

        [Fact]
        public void Heartbeat_NotWatching_SendsEmptyTitleAndZero()
        {
            Set("/api/app/heartbeat", "{}");
            // The call returns before the request is sent, so the test waits for TestServer to
            // record it. The NotNull check covers the wait timing out.
            _api.SendHeartbeatFireAndForget("Movie", "movie-path", false);
            var r = TestServer.WaitFor(_dev, "/api/app/heartbeat");
            Assert.NotNull(r);
            var b = Body(r);
            // With is_watching false, the title and path are blanked and is_watching is the string
            // "0". The app version carries a " (Desktop)" suffix.
            Assert.Equal(new[] { "", "", "0", _dev, ApiClient.AppVersion + " (Desktop)" },
                new[] { "current_watching", "detail_path", "is_watching", "device_id", "app_version" }.Select(k => JsonHelper.Str(b, k, null)));
        }

        [Fact]
        public async Task NonSuccessStatus_ThrowsWhereUncaught()
        {
            // Filter and referral sync let a non-success status escape as HttpRequestException,
            // while captions and popup degrade to empty or null.
            Set("/api/filter", "no", 500);
            await Assert.ThrowsAsync<HttpRequestException>(() => _api.FilterCatalogAsync(1, 1, null, null, null));
            Set("/api/referral/sync", "no", 403);
            await Assert.ThrowsAsync<HttpRequestException>(() => _api.SyncReferralAsync());
        }
    }
}
