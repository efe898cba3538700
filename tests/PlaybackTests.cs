/*
 * Exercises PlaybackPolicy channel stepping and buffer options, UserPreferences persistence, and
 * the JSON round trip of SavedState. No server or shared fixture is used: preferences go to a
 * temporary folder and the library state is serialized in memory.
 */
using System.Text.Json;
using Peldera.Windows;

namespace CyvaVio.Tests;

public sealed class PlaybackTests
{
    /// <summary>
    /// Builds an entry whose id is also its title and URL suffix, so tests refer to entries by id
    /// alone; kind defaults to live.
    /// </summary>
    private static Entry Item(string id, string kind = "live") => new(id, kind, id, "Grupo", "http://localhost/" + id);

    [Fact]
    public void NextChannelStepsThroughLiveEntriesAndWraps()
    {
        Entry[] entries = [Item("a"), Item("filme", "movie"), Item("b"), Item("c")];

        // Movies are skipped when stepping: from a forward reaches b past filme; from c forward
        // wraps to a; from a backward wraps to c.
        Assert.Equal("b", PlaybackPolicy.NextChannel(entries, "a", 1)?.Id);
        Assert.Equal("a", PlaybackPolicy.NextChannel(entries, "c", 1)?.Id);
        Assert.Equal("c", PlaybackPolicy.NextChannel(entries, "a", -1)?.Id);
        // Starting from a non-live entry, forward gives the first live entry; with a null current
        // id, backward gives the last.
        Assert.Equal("a", PlaybackPolicy.NextChannel(entries, "filme", 1)?.Id);
        Assert.Equal("c", PlaybackPolicy.NextChannel(entries, null, -1)?.Id);
    }

    [Fact]
    public void NextChannelIsNullWithoutLiveEntries()
    {
        // Null rather than the movie itself when the list holds no live entry.
        Assert.Null(PlaybackPolicy.NextChannel([Item("filme", "movie")], "filme", 1));
    }

    [Fact]
    public void BufferOptionsAreInMilliseconds()
    {
        // 30 seconds becomes 30000 ms, given for network caching first and then live caching.
        Assert.Equal([":network-caching=30000", ":live-caching=30000"], PlaybackPolicy.Options(30));
    }

    [Fact]
    public void PreferencesRoundTripAndAnOutOfListBufferFallsBackTo20()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        new UserPreferences { BufferSeconds = 60, AutomaticUpdates = false }.Save(directory);
        var saved = UserPreferences.Load(directory);
        Assert.Equal((60, false), (saved.BufferSeconds, saved.AutomaticUpdates));

        // 45 is outside the accepted buffer values, so Load falls back to 20 while keeping the
        // saved AutomaticUpdates.
        new UserPreferences { BufferSeconds = 45, AutomaticUpdates = false }.Save(directory);
        var fallen = UserPreferences.Load(directory);
        Assert.Equal((20, false), (fallen.BufferSeconds, fallen.AutomaticUpdates));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void TheSavedLibraryRoundTripsAsVaultStoresIt()
    {
        var state = new SavedState
        {
            Source = new("Demo", "xtream", "http://localhost:5170", "demo", "demo123"),
            Catalog = [Item("live:1")],
            Favorites = ["live:1"],
            Positions = { ["movie:2"] = 90_000 },
            IsManaged = true,
            ManagedRevision = 3,
            ManagedCode = "ABCD-1234"
        };
        // Default System.Text.Json options on both sides; every field compared below, including
        // the Positions dictionary, must survive that.
        var copy = JsonSerializer.Deserialize<SavedState>(JsonSerializer.SerializeToUtf8Bytes(state))!;

        Assert.Equal(state.Source, copy.Source);
        Assert.Equal(state.Catalog, copy.Catalog);
        Assert.Equal(state.Favorites, copy.Favorites);
        Assert.Equal(state.Positions, copy.Positions);
        // ManagedRevision compares as a long, hence 3L.
        Assert.Equal((true, 3L, "ABCD-1234"), (copy.IsManaged, copy.ManagedRevision, copy.ManagedCode));
    }
}
