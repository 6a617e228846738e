/*
 * Stand-in for the QUALALIN service and the two raw feeds (the M3U playlist and the sports JSON) for
 * local runs. A minimal API that reads data.json (invented titles, sports events and TV channels) and
 * answers every path ApiClient calls in the shapes it parses, computing each answer from the data and
 * the request. Streams point at media/sample.mp4 and every cover or logo at media/blank.png; URLs are
 * built from the request's own scheme and host. VIP stays unpaid: sync answers is_premium false and a
 * claim is always refused. Start: dotnet run --project stubs -- --urls http://127.0.0.1:5080
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string dir = AppContext.BaseDirectory;
string media = Path.Combine(dir, "media", "sample.mp4");
long mediaSize = new FileInfo(media).Length;
var doc = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "data.json")));
var opt = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var home = doc["home"].Deserialize<HomeRow[]>(opt);
var sports = doc["sports"].Deserialize<Sport[]>(opt);
var channels = doc["channels"].Deserialize<Channel[]>(opt);
// Each dub is a subject of its own (own subjectId and detailPath) in its original's Group, taking
// what it does not set from the original.
var subjects = doc["titles"].Deserialize<Subject[]>(opt).SelectMany(o =>
    new[] { o with { Group = o.SubjectId, Seasons = o.Seasons ?? [] } }.Concat((o.Dubs ?? []).Select(d => o with
    {
        SubjectId = d.SubjectId, DetailPath = d.DetailPath, Title = $"{o.Title} ({d.LanName})", LanName = d.LanName,
        Language = d.Language, Resolutions = d.Resolutions ?? o.Resolutions, Seasons = d.Seasons ?? o.Seasons ?? [],
        Captions = d.Captions ?? o.Captions, Group = o.SubjectId
    }))).ToList();

string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
string Blank(HttpRequest r) => Base(r) + "/img/blank.png";
string Stream(HttpRequest r, string kind, object id, int n) => $"{Base(r)}/media/sample.mp4?{kind}={id}&s={n}";
bool All(string v) => string.IsNullOrEmpty(v) || v == "All";
object Card(Subject s, HttpRequest r) => new
{
    s.SubjectId, s.DetailPath, s.Title, s.SubjectType, s.Genre, s.ReleaseDate, s.ImdbRatingValue, cover = new { url = Blank(r) }
};

// Originals only (dubs are reached through their original's dubs list); subjectType 0 and "All" do not
// filter. "latest" and "rating" sort; "recommend" and any other sort keep the data's order.
IEnumerable<Subject> Query(int type, string genre, string year, string sort)
{
    var q = subjects.Where(s => s.SubjectId == s.Group && (type == 0 || s.SubjectType == type)
        && (All(genre) || s.Genre.Split(',').Contains(genre, StringComparer.OrdinalIgnoreCase))
        && (All(year) || s.ReleaseDate.StartsWith(year)));
    return sort switch
    {
        "latest" => q.OrderByDescending(s => s.ReleaseDate),
        "rating" => q.OrderByDescending(s => double.Parse(s.ImdbRatingValue, CultureInfo.InvariantCulture)),
        _ => q
    };
}

object Page(IEnumerable<Subject> q, int page, int size, HttpRequest r)
{
    var all = q.ToList();
    page = Math.Max(page, 1);
    size = size > 0 ? size : 24;
    var items = all.Skip((page - 1) * size).Take(size).Select(s => Card(s, r));
    return new { code = 0, data = new { items, pager = new { page, perPage = size, totalCount = all.Count, hasMore = page * size < all.Count } } };
}

// By subject id first, then by detail path.
Subject Find(string id, string path) =>
    subjects.FirstOrDefault(s => s.SubjectId == id) ?? subjects.FirstOrDefault(s => !string.IsNullOrEmpty(path) && s.DetailPath == path);
// A movie plays whatever se/ep is asked; a series only for an episode that its seasons list.
bool Has(Subject s, int se, int ep) => s.Seasons.Length == 0 || s.Seasons.Any(x => x.Se == se && ep >= 1 && ep <= x.MaxEp);

app.MapGet("/api/home", (int? page, HttpRequest r) => new
{
    code = 0,
    data = new
    {
        operatingList = home.Skip((Math.Max(page ?? 1, 1) - 1) * 10).Take(10).Select(h => new
        {
            h.Title, subjects = Query(h.SubjectType, h.Genre, null, h.Sort).Take(12).Select(s => Card(s, r))
        })
    }
});

app.MapPost("/api/filter", (FilterReq q, HttpRequest r) => Page(Query(q.SubjectType, q.Genre, q.Year, q.Sort), q.Page, q.PageSize, r));

app.MapPost("/api/search", (SearchReq q, HttpRequest r) => Page(Query(q.SubjectType, null, null, null).Where(s =>
    !string.IsNullOrWhiteSpace(q.Keyword) && s.Title.Contains(q.Keyword.Trim(), StringComparison.OrdinalIgnoreCase)), q.Page, q.PerPage, r));

app.MapGet("/api/detail", (string detailPath, string subjectId, HttpRequest r) =>
{
    var s = Find(subjectId, detailPath);
    if (s == null) return Results.Json(new { code = 404, message = "Subject not found", data = (object)null });
    return Results.Json(new
    {
        code = 0,
        data = new
        {
            s.SubjectId, s.DetailPath, s.Title, s.SubjectType, s.Genre, s.ReleaseDate, s.ImdbRatingValue, s.CountryName,
            s.Description, cover = new { url = Blank(r) },
            seasons = s.Seasons.Select(x => new
            {
                se = x.Se, maxEp = x.MaxEp, episodes = Enumerable.Range(1, x.MaxEp).Select(e => new { ep = e, title = $"Episode {e}" })
            }),
            dubs = subjects.Where(d => d.Group == s.Group).Select(d => new
            {
                lanName = d.LanName, language = d.Language, d.SubjectId, d.DetailPath, original = d.SubjectId == d.Group
            })
        }
    });
});

app.MapGet("/api/resource", (string subjectId, string detailPath, int se, int ep, HttpRequest r) =>
{
    var s = Find(subjectId, detailPath);
    var list = s != null && Has(s, se, ep) ? s.Resolutions ?? [] : [];
    return new
    {
        code = 0,
        data = new
        {
            list = list.Select(res => new
            {
                resourceLink = $"{Base(r)}/media/sample.mp4?id={s.SubjectId}&se={se}&ep={ep}&res={res}", resolution = res, size = mediaSize
            })
        }
    };
});

app.MapGet("/api/captions", (string subjectId, string detailPath, int se, int ep, HttpRequest r) =>
{
    var s = Find(subjectId, detailPath);
    var caps = s != null && Has(s, se, ep) ? s.Captions ?? new() : new Dictionary<string, string>();
    return new
    {
        code = 0,
        data = new { list = caps.Select(c => new { label = c.Value, lang = c.Key, url = $"{Base(r)}/captions/{s.SubjectId}/{se}/{ep}/{c.Key}.vtt" }) }
    };
});

app.MapGet("/captions/{id}/{se:int}/{ep:int}/{lang}.vtt", (string id, int se, int ep, string lang) =>
{
    var s = Find(id, null);
    if (s?.Captions == null || !s.Captions.TryGetValue(lang, out var label)) return Results.NotFound();
    string what = s.Seasons.Length > 0 ? $"{s.Title} S{se}E{ep}" : s.Title;
    return Results.Text($"WEBVTT\n\n00:00:00.500 --> 00:00:02.500\n[{label}] {what}\n\n" +
        $"00:00:02.500 --> 00:00:04.800\n[{label}] Local stand-in subtitle\n", "text/vtt", Encoding.UTF8);
});

app.MapGet("/api/sports/live", (HttpRequest r) => new
{
    list = sports.Select((e, i) => new
    {
        e.Title, e.League, match_time = e.MatchTime,
        streamLinks = Enumerable.Range(1, e.Servers).Select(n => new { label = $"Server {n}", url = Stream(r, "event", i, n) })
    })
});

app.MapGet("/raw/world-sports.json", (HttpRequest r) => new
{
    matches = sports.Select((e, i) => new
    {
        teams = e.Title, e.League, status = e.MatchTime.Contains("live", StringComparison.OrdinalIgnoreCase) ? "live" : "upcoming",
        status_display = e.MatchTime, server_urls = Enumerable.Range(1, e.Servers).Select(n => Stream(r, "event", i, n))
    })
});

app.MapGet("/api/tv/channels", (HttpRequest r) => new
{
    list = channels.Select(c => new
    {
        c.Id, c.Name, logo = Blank(r), c.Category,
        servers = Enumerable.Range(1, c.Servers).Select(n => new { label = $"Server {n}", url = Stream(r, "channel", c.Id, n) })
    })
});

app.MapGet("/raw/playlist.m3u", (HttpRequest r) =>
{
    var sb = new StringBuilder("#EXTM3U\n");
    foreach (var c in channels)
        for (int n = 1; n <= c.Servers; n++)
            // Extra servers repeat the channel under the same tvg-name in a "Backup" group.
            sb.Append($"#EXTINF:-1 tvg-id=\"{c.Id}\" tvg-name=\"{c.Name}\" tvg-logo=\"{Blank(r)}\" " +
                $"group-title=\"{(n == 1 ? c.Category : "Backup")}\",{c.Name}\n{Stream(r, "channel", c.Id, n)}\n");
    return Results.Text(sb.ToString(), "audio/x-mpegurl", Encoding.UTF8);
});

app.MapGet("/img/blank.png", () => Results.File(Path.Combine(dir, "media", "blank.png"), "image/png"));
app.MapMethods("/media/sample.mp4", ["GET", "HEAD"], () => Results.File(media, "video/mp4", enableRangeProcessing: true));
app.MapGet("/sponsor", (string placement) => Results.Content("<!doctype html><title>Sponsor</title><h1>Sponsor page</h1>" +
    $"<p>Local stand-in, placement: {WebUtility.HtmlEncode(placement ?? "default")}</p>", "text/html"));

app.MapGet("/api/ad/config", (HttpRequest r) =>
{
    var ad = doc["ad"].DeepClone();
    ad["sponsor_url"] = Base(r) + "/sponsor";
    foreach (var (name, p) in ad["placements"].AsObject()) p["url"] = $"{Base(r)}/sponsor?placement={name}";
    return ad;
});
app.MapGet("/api/app/popup", (HttpRequest r) =>
{
    var popup = doc["popup"].DeepClone();
    popup["action_url"] = Base(r) + "/sponsor";
    return popup;
});

app.MapPost("/api/referral/sync", (JsonObject b) => new
{
    code = 0, is_premium = false, premium_days_left = 0, total_referrals = 0, referral_code = Code((string)b["device_id"])
});
app.MapPost("/api/referral/claim", () => new { code = 1, error = "Referral codes cannot be claimed on this server." });
app.MapPost("/api/ad/event", () => new { code = 0 });
app.MapPost("/api/app/heartbeat", () => new { code = 0 });

app.Run();

/// <summary>
/// Six characters from the device id's SHA-256, so one device always gets the same code.
/// </summary>
static string Code(string deviceId) => new(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId ?? ""))
    .Take(6).Select(x => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[x % 32]).ToArray());

record Season(int Se, int MaxEp);
record Dub(string SubjectId, string DetailPath, string LanName, string Language, int[] Resolutions, Season[] Seasons,
    Dictionary<string, string> Captions);
record Subject(string SubjectId, string DetailPath, string Title, int SubjectType, string Genre, string ReleaseDate,
    string ImdbRatingValue, string CountryName, string Description, string LanName, string Language, int[] Resolutions,
    Season[] Seasons, Dictionary<string, string> Captions, Dub[] Dubs, string Group);
record HomeRow(string Title, int SubjectType, string Genre, string Sort);
record Sport(string Title, string League, string MatchTime, int Servers);
record Channel(string Id, string Name, string Category, int Servers);
record FilterReq(int Page, int PageSize, int SubjectType, string Genre, string Year, string Sort);
record SearchReq(string Keyword, int Page, int PerPage, int SubjectType);
