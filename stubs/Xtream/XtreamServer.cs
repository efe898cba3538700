// Stand-in for an Xtream Codes provider, for trying and testing the program on this machine. It
// answers player_api.php (login check, categories and streams of each kind, series info) and
// get.php (the same catalogue as an M3U playlist), computed from catalog.json. It serves no video.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldera.Stubs.Xtream;

public static class XtreamServer
{
    public static WebApplication Create(string url, string catalogPath)
    {
        var catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!;
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add(url);

        bool Authorized(HttpRequest request) =>
            request.Query["username"] == (string?)catalog["user"] && request.Query["password"] == (string?)catalog["password"];

        app.MapGet("/player_api.php", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Json(new { user_info = new { auth = 0 } });
            var action = (string?)request.Query["action"] ?? "";
            if (action == "") return Results.Json(new { user_info = new { auth = 1, username = (string?)catalog["user"], status = "Active" } });
            if (action == "get_series_info") return SeriesInfo(catalog, request.Query["series_id"]);
            var (key, categories) = action switch
            {
                "get_live_categories" => ("live", true),
                "get_live_streams" => ("live", false),
                "get_vod_categories" => ("movie", true),
                "get_vod_streams" => ("movie", false),
                "get_series_categories" => ("series", true),
                "get_series" => ("series", false),
                _ => ("", false)
            };
            if (key == "") return Results.Json(Array.Empty<object>());
            if (categories)
                return Results.Json(catalog["categories"]![key]!.AsArray()
                    .Select(x => new { category_id = x!["id"]!.ToString(), category_name = (string?)x["name"], parent_id = 0 }));
            return Results.Json(catalog[key]!.AsArray().Select(x => Stream(key, x!)));
        });

        app.MapGet("/get.php", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var server = $"{request.Scheme}://{request.Host}";
            var credentials = $"{Uri.EscapeDataString((string)catalog["user"]!)}/{Uri.EscapeDataString((string)catalog["password"]!)}";
            var text = new StringBuilder("#EXTM3U\n");
            foreach (var key in new[] { "live", "movie" })
                foreach (var item in catalog[key]!.AsArray())
                    text.Append(Line(Group(catalog, key, item!), (string)item!["name"]!,
                        $"{server}/{key}/{credentials}/{item["id"]}.{(key == "live" ? "ts" : (string?)item["extension"])}"));
            foreach (var series in catalog["series"]!.AsArray())
                foreach (var (season, episodes) in series!["seasons"]!.AsObject())
                    foreach (var episode in episodes!.AsArray())
                        text.Append(Line(Group(catalog, "series", series), $"{series["name"]} T{season}E{episode!["number"]}",
                            $"{server}/series/{credentials}/{episode["id"]}.{episode["extension"]}"));
            return Results.Text(text.ToString(), "audio/x-mpegurl");
        });
        return app;
    }

    private static object Stream(string kind, JsonNode item) => kind switch
    {
        "live" => new { stream_id = (int)item["id"]!, name = (string?)item["name"], stream_type = "live", category_id = item["category"]?.ToString() },
        "movie" => new { stream_id = (int)item["id"]!, name = (string?)item["name"], stream_type = "movie", category_id = item["category"]?.ToString(), container_extension = (string?)item["extension"] },
        _ => (object)new { series_id = (int)item["id"]!, name = (string?)item["name"], category_id = item["category"]?.ToString() }
    };

    private static IResult SeriesInfo(JsonNode catalog, string? id)
    {
        var series = catalog["series"]!.AsArray().FirstOrDefault(x => x!["id"]!.ToString() == id);
        if (series is null) return Results.Json(new { info = new { }, episodes = new { } });
        var episodes = series["seasons"]!.AsObject().ToDictionary(x => x.Key, x => x.Value!.AsArray().Select(e => new
        {
            id = e!["id"]!.ToString(),
            episode_num = (int)e["number"]!,
            title = (string?)e["title"],
            container_extension = (string?)e["extension"],
            season = int.Parse(x.Key)
        }));
        return Results.Json(new { info = new { name = (string?)series["name"] }, episodes });
    }

    private static string Group(JsonNode catalog, string key, JsonNode item) =>
        (string?)catalog["categories"]![key]!.AsArray().FirstOrDefault(x => x!["id"]!.ToString() == item["category"]?.ToString())?["name"] ?? "";

    private static string Line(string group, string title, string url) =>
        $"#EXTINF:-1 tvg-name=\"{title}\" group-title=\"{group}\",{title}\n{url}\n";
}
