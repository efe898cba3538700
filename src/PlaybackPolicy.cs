namespace Peldera.Windows;

public static class PlaybackPolicy
{
    /// <summary>
    /// The live entry after (1) or before (-1) the current one, wrapping at both ends; the first or
    /// the last when the current one is not live or not listed; null when no entry is live.
    /// </summary>
    public static Entry? NextChannel(IEnumerable<Entry> entries, string? currentId, int direction)
    {
        var live = entries.Where(x => x.Kind == "live").ToList();
        if (live.Count == 0) return null;
        var index = live.FindIndex(x => x.Id == currentId);
        if (index < 0) return direction > 0 ? live[0] : live[^1];
        return live[((index + direction) % live.Count + live.Count) % live.Count];
    }

    /// <summary>The LibVLC media options that apply the buffer chosen in Preferências.</summary>
    public static string[] Options(int bufferSeconds) =>
        [$":network-caching={bufferSeconds * 1000}", $":live-caching={bufferSeconds * 1000}"];
}
