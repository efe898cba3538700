namespace Peldera.Windows;

/// <summary>One title of a source. Kind is live, movie, series or episode.</summary>
public sealed record Entry(string Id, string Kind, string Title, string Group, string Url);

/// <summary>Type is xtream, m3u or file.</summary>
public sealed record Source(string Name, string Type, string Address, string User, string Password);

/// <summary>The library that Vault keeps between sessions.</summary>
public sealed record SavedState
{
    public Source? Source { get; set; }
    public List<Entry> Catalog { get; set; } = [];
    public HashSet<string> Favorites { get; set; } = [];
    public Dictionary<string, long> Positions { get; set; } = [];
    public bool IsManaged { get; set; }
    public long ManagedRevision { get; set; }
    public string ManagedCode { get; set; } = "";
}

/// <summary>A line of the catalog list: the entry, its number in the list and whether it plays.</summary>
public sealed class CatalogRow(Entry entry, int number)
{
    public Entry Entry { get; } = entry;
    public int Number { get; } = number;
    public bool IsPlaying { get; set; }
}

/// <summary>A failure whose message is shown to the user as it is.</summary>
public sealed class SourceException(string message) : Exception(message);
