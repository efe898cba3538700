/*
 * Turns a source into a flat list of Entry records, choosing by Source.Type: "xtream" logs in and
 * then pulls categories and streams for live, movie and series through player_api.php, "file"
 * reads a local M3U, and any other type downloads an M3U from an http or https address. Xtream
 * series are listed without a URL, and their episodes are fetched later through Episodes with the
 * same Source. Every Xtream request and every stream URL is built from the server part of
 * Source.Address plus the escaped user and password. One HttpClient serves all calls until
 * Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peldera.Windows;

/// <summary>Imports the titles of a source: an Xtream Codes server, an M3U playlist URL or a local M3U file.</summary>
public sealed class CatalogClient : IDisposable
{
    /// <summary>
    /// Loaded in this order, so the result holds live, then movies, then series. Kind becomes both
    /// the Entry kind and the id prefix, and live and movie also use it as the URL path.
    /// </summary>
    private static readonly (string Kind, string Label, string Categories, string Streams)[] XtreamKinds =
    [
        ("live", "canais ao vivo", "get_live_categories", "get_live_streams"),
        ("movie", "filmes", "get_vod_categories", "get_vod_streams"),
        ("series", "séries", "get_series_categories", "get_series"),
    ];

    private readonly HttpClient http = new();

    /// <summary>The trimmed text as an absolute http or https address.</summary>
    public static Uri HttpUri(string text) =>
        TryHttpUri(text, out var uri) ? uri : throw new SourceException("Informe um endereço completo que comece com http:// ou https://.");

    /// <summary>The server part (scheme://host:port) of an Xtream Codes address.</summary>
    public static string BaseAddress(string text) => HttpUri(text).GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// A "file" path is not checked. Any type other than "xtream" or "file" goes through HttpUri,
    /// which throws SourceException for addresses that are not http or https.
    /// </summary>
    public async Task<List<Entry>> Load(Source source, IProgress<string> progress, CancellationToken token)
    {
        if (source.Type == "xtream") return await LoadXtream(source, progress, token);
        string text;
        if (source.Type == "file")
        {
            progress.Report("Lendo o arquivo M3U…");
            text = await File.ReadAllTextAsync(source.Address, token);
        }
        else
        {
            progress.Report("Baixando a playlist M3U…");
            text = await http.GetStringAsync(HttpUri(source.Address), token);
        }
        progress.Report("Organizando a playlist…");
        return Playlist(text);
    }

    /// <summary>
    /// series.Id must start with "series:", as LoadXtream builds it, because the prefix is cut off
    /// by length. Seasons or episode numbers that don't parse count as 0. OrderBy is stable, so
    /// ties keep the server's order. For example, seasons "2" and "1" come out as 1 then 2.
    /// </summary>
    public async Task<List<Entry>> Episodes(Source source, Entry series, CancellationToken token)
    {
        var id = series.Id["series:".Length..];
        using var document = await Api(source, "&action=get_series_info&series_id=" + Uri.EscapeDataString(id), token);
        var found = new List<(int Season, int Number, Entry Entry)>();
        foreach (var season in document.RootElement.GetProperty("episodes").EnumerateObject())
            foreach (var episode in season.Value.EnumerateArray())
            {
                var episodeId = Text(episode.GetProperty("id"));
                found.Add((int.TryParse(season.Name, out var s) ? s : 0,
                    int.TryParse(Text(episode.GetProperty("episode_num")), out var n) ? n : 0,
                    new($"episode:{episodeId}", "episode", episode.GetProperty("title").GetString() ?? "", $"Temporada {season.Name}",
                        StreamUrl(source, "series", episodeId, episode))));
            }
        return [.. found.OrderBy(x => x.Season).ThenBy(x => x.Number).Select(x => x.Entry)];
    }

    /// <summary>
    /// Sends the login call with no action. Text turns the auth value into "1" whether it arrives
    /// as a number or as a string, while true or a missing value is refused.
    /// </summary>
    private async Task<List<Entry>> LoadXtream(Source source, IProgress<string> progress, CancellationToken token)
    {
        progress.Report("Entrando no servidor Xtream Codes…");
        using (var login = await Api(source, "", token))
            if (!login.RootElement.TryGetProperty("user_info", out var user) || !user.TryGetProperty("auth", out var auth) || Text(auth) != "1")
                throw new SourceException("O servidor recusou o usuário ou a senha.");

        var entries = new List<Entry>();
        foreach (var (kind, label, categories, streams) in XtreamKinds)
        {
            progress.Report($"Carregando {label}…");
            // A repeated category_id keeps the last name. Streams with no category, or with an id
            // missing here, fall to "Sem categoria" through Group.
            var groups = new Dictionary<string, string?>();
            using (var document = await Api(source, "&action=" + categories, token))
                foreach (var category in document.RootElement.EnumerateArray())
                    groups[Text(category.GetProperty("category_id"))] = category.GetProperty("category_name").GetString();
            using var list = await Api(source, "&action=" + streams, token);
            foreach (var item in list.RootElement.EnumerateArray())
            {
                var id = Text(item.GetProperty(kind == "series" ? "series_id" : "stream_id"));
                var group = item.TryGetProperty("category_id", out var category) ? groups.GetValueOrDefault(Text(category)) : null;
                // Series get an empty Url, since only their episodes can be played.
                entries.Add(new($"{kind}:{id}", kind, item.GetProperty("name").GetString() ?? "", Group(group),
                    kind == "series" ? "" : StreamUrl(source, kind, id, item)));
            }
        }
        return entries;
    }

    /// <summary>
    /// Action is appended as-is, so it must start with "&amp;". The caller owns and disposes the
    /// returned document.
    /// </summary>
    private async Task<JsonDocument> Api(Source source, string action, CancellationToken token)
    {
        var url = $"{BaseAddress(source.Address)}/player_api.php?username={Uri.EscapeDataString(source.User)}&password={Uri.EscapeDataString(source.Password)}{action}";
        await using var stream = await http.GetStreamAsync(url, token);
        return await JsonDocument.ParseAsync(stream, cancellationToken: token);
    }

    /// <summary>Live streams end in .ts; films and episodes in the container the server names.</summary>
    private static string StreamUrl(Source source, string path, string id, JsonElement item) =>
        $"{BaseAddress(source.Address)}/{path}/{Uri.EscapeDataString(source.User)}/{Uri.EscapeDataString(source.Password)}/{id}." +
        (path == "live" ? "ts" : item.GetProperty("container_extension").GetString());

    /// <summary>
    /// Each #EXTINF line gives the title after its attribute list and the group-title; the next
    /// line that is not a directive is the URL. Entries that are not http or https are dropped.
    /// </summary>
    private static List<Entry> Playlist(string text)
    {
        // Title doubles as state: it is set by #EXTINF and cleared by the next URL line, so a
        // second URL without a new #EXTINF is skipped. Other directives such as #EXTM3U leave it
        // in place.
        var entries = new List<Entry>();
        string? title = null, group = null;
        foreach (var raw in text.Split('\n'))
        {
            // Trim also strips the '\r' of CRLF files.
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                title = Title(line);
                var match = Regex.Match(line, "group-title=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                // Group is replaced on each #EXTINF, so it never carries over to a later entry.
                group = match.Success ? match.Groups[1].Value : null;
            }
            else if (line.Length > 0 && !line.StartsWith('#') && title is not null)
            {
                if (TryHttpUri(line, out var uri))
                {
                    // The URL serves as both Id and Url, so a repeated URL gives repeated Ids.
                    var kind = uri.AbsolutePath.Contains("/movie/") || uri.AbsolutePath.Contains("/series/") ? "movie" : "live";
                    entries.Add(new(line, kind, title, Group(group), line));
                }
                // Cleared even when the line was not http or https, so that title is not paired
                // with a later URL.
                title = null;
            }
        }
        return entries;
    }

    /// <summary>The text after the first comma that is not inside a quoted attribute.</summary>
    private static string Title(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted) return line[(i + 1)..].Trim();
        }
        return "";
    }

    private static bool TryHttpUri(string text, out Uri uri) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri!) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static string Group(string? name) => string.IsNullOrWhiteSpace(name) ? "Sem categoria" : name.Trim();

    /// <summary>Xtream servers send ids as numbers or as strings.</summary>
    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Number => value.GetRawText(),
        _ => ""
    };

    public void Dispose() => http.Dispose();
}
