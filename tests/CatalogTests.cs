/*
 * Runs catalog loading against a local HTTP server built from catalog.json in the test output
 * folder, and checks what CatalogClient returns. XtreamFixture starts that server before the
 * class's tests and disposes it afterwards. CatalogTests receives it through IClassFixture, so all
 * its tests share one server at Server. The tests cover the three entry kinds of an xtream source,
 * a refused password, episode order, and an M3U playlist fetched by URL or read from a file. They
 * also cover the static address checks HttpUri and BaseAddress.
 */
using Microsoft.AspNetCore.Builder;
using Peldera.Stubs.Xtream;
using Peldera.Windows;

namespace CyvaVio.Tests;

public sealed class XtreamFixture : IAsyncLifetime
{
    /// <summary>
    /// A constant, so the static Source below and the expected stream URLs can be built from it
    /// before any fixture instance exists.
    /// </summary>
    public const string Server = "http://localhost:5170";
    /// <summary>
    /// The app is built here but only listens after InitializeAsync, and catalog.json must sit
    /// beside the test binaries.
    /// </summary>
    private readonly WebApplication app = XtreamServer.Create(Server, Path.Combine(AppContext.BaseDirectory, "catalog.json"));

    public Task InitializeAsync() => app.StartAsync();
    public async Task DisposeAsync() => await app.DisposeAsync();
}

public sealed class CatalogTests : IClassFixture<XtreamFixture>
{
    /// <summary>
    /// Positional record of name, type, address, user and password; the user and password reappear
    /// inside every expected xtream stream URL.
    /// </summary>
    private static readonly Source Xtream = new("Demo", "xtream", XtreamFixture.Server, "demo", "demo123");
    /// <summary>
    /// A Progress&lt;string&gt; with no handler, so progress reported by Load is discarded.
    /// </summary>
    private static readonly Progress<string> Silent = new();

    [Fact]
    public async Task XtreamImportListsTheThreeKindsWithGroupsAndUrls()
    {
        using var client = new CatalogClient();
        var entries = await client.Load(Xtream, Silent, default);

        // Distinct keeps first-seen order, so this also pins live entries before movies and movies
        // before series.
        Assert.Equal(["live", "movie", "series"], entries.Select(x => x.Kind).Distinct());
        // Contains relies on value equality of Entry; ids join the kind and the stream id, and
        // live URLs follow server/live/user/password/id.ts.
        Assert.Contains(new Entry("live:101", "live", "Jornal 24h", "Notícias", $"{XtreamFixture.Server}/live/demo/demo123/101.ts"), entries);
        Assert.Contains(new Entry("movie:202", "movie", "Noite de Risos", "Comédia", $"{XtreamFixture.Server}/movie/demo/demo123/202.mkv"), entries);
        // A series is expected with an empty URL, since its playable items come from Episodes
        // instead.
        Assert.Contains(new Entry("series:301", "series", "Família Souza", "Drama", ""), entries);
        // An entry without a resolvable category is expected to be kept under Sem categoria, not
        // dropped.
        Assert.Equal("Sem categoria", entries.Single(x => x.Id == "live:104").Group);
    }

    [Fact]
    public async Task RefusedPasswordIsReportedToTheUser()
    {
        using var client = new CatalogClient();
        // Only the password changes; a refused login must surface as SourceException rather than
        // as an empty list.
        await Assert.ThrowsAsync<SourceException>(() => client.Load(Xtream with { Password = "errada" }, Silent, default));
    }

    [Fact]
    public async Task EpisodesComeInSeasonAndEpisodeOrder()
    {
        using var client = new CatalogClient();
        // Built by hand, so Episodes is tested without a prior Load on this client.
        var series = new Entry("series:301", "series", "Família Souza", "Drama", "");
        var episodes = await client.Episodes(Xtream, series, default);

        // Expected order is both season 1 episodes first, then season 2, matching the group labels
        // checked next.
        Assert.Equal(["episode:3011", "episode:3012", "episode:3021"], episodes.Select(x => x.Id));
        Assert.Equal(["Temporada 1", "Temporada 1", "Temporada 2"], episodes.Select(x => x.Group));
        // Episode URLs use the series path segment with the episode id and its container
        // extension.
        Assert.Equal($"{XtreamFixture.Server}/series/demo/demo123/3011.mp4", episodes[0].Url);
        Assert.All(episodes, x => Assert.Equal("episode", x.Kind));
    }

    [Fact]
    public async Task PlaylistByUrlTellsFilmsFromChannels()
    {
        using var client = new CatalogClient();
        // An m3u source carries its credentials inside the address query, so its user and password
        // fields stay empty.
        var playlist = new Source("Lista", "m3u", $"{XtreamFixture.Server}/get.php?username=demo&password=demo123&type=m3u_plus", "", "");
        var entries = await client.Load(playlist, Silent, default);

        var channel = entries.Single(x => x.Title == "Jornal 24h");
        // For playlist entries the id is the stream URL itself, which is why Id is compared with
        // Url.
        Assert.Equal(("live", "Notícias", channel.Url), (channel.Kind, channel.Group, channel.Id));
        Assert.Equal("movie", entries.Single(x => x.Title == "A Fuga").Kind);
        // A series episode listed in the playlist is expected to be classed as movie, like the
        // film above.
        Assert.Equal("movie", entries.Single(x => x.Title == "Família Souza T1E1").Kind);
        Assert.Equal("Sem categoria", entries.Single(x => x.Title == "Canal Comunitário").Group);
    }

    [Fact]
    public async Task PlaylistFileKeepsOnlyHttpEntries()
    {
        // GetTempFileName creates an empty file, which is overwritten with entries for https, rtmp
        // and an option line between EXTINF and its URL.
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, """
            #EXTM3U
            #EXTINF:-1 tvg-name="Rádio, FM" group-title="Rádios",Rádio, FM
            https://radio.localhost/fm.mp3
            #EXTINF:-1 group-title="Antigos",Canal RTMP
            rtmp://localhost/live/canal
            #EXTINF:-1,Sem grupo
            #EXTVLCOPT:network-caching=1000
            http://localhost/canal.ts
            """);
        using var client = new CatalogClient();
        var entries = await client.Load(new Source("Arquivo", "file", path, "", ""), Silent, default);
        // Deleted right after Load, so a failing assertion below leaves no temporary file behind.
        File.Delete(path);

        // Expected: the rtmp entry is dropped, the comma inside the title survives, the option
        // line is skipped so the URL still pairs with its EXTINF, and a missing group-title gives
        // Sem categoria.
        Assert.Equal(
            [new Entry("https://radio.localhost/fm.mp3", "live", "Rádio, FM", "Rádios", "https://radio.localhost/fm.mp3"),
             new Entry("http://localhost/canal.ts", "live", "Sem grupo", "Sem categoria", "http://localhost/canal.ts")],
            entries);
    }

    /// <summary>
    /// Each case lacks an http or https scheme: no scheme at all, an ftp scheme, and whitespace
    /// only.
    /// </summary>
    [Theory]
    [InlineData("servidor.localhost:8080")]
    [InlineData("ftp://localhost/lista.m3u")]
    [InlineData("   ")]
    public void AddressesThatAreNotHttpAreRefused(string address)
    {
        Assert.Throws<SourceException>(() => CatalogClient.HttpUri(address));
    }

    [Fact]
    public void XtreamBaseAddressKeepsOnlyTheServer()
    {
        // Surrounding spaces, path and query are all removed, leaving scheme, host and port.
        Assert.Equal("http://localhost:8080", CatalogClient.BaseAddress("  http://localhost:8080/player_api.php?username=a "));
    }
}
