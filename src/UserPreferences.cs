/*
 * Keeps the buffer length and the automatic-updates switch in preferences.json, falling back to
 * defaults when the file can't be read.
 */
using System.IO;
using System.Text.Json;

namespace Peldera.Windows;

public sealed class UserPreferences
{
    public static readonly int[] BufferChoices = [10, 20, 30, 60];
    public int BufferSeconds { get; set; } = 20;
    public bool AutomaticUpdates { get; set; } = true;

    public static UserPreferences Load(string directory)
    {
        try
        {
            var path = Path.Combine(directory, "preferences.json");
            // A missing file, bad JSON or a JSON null all yield defaults, and a buffer outside
            // BufferChoices, such as 45, is reset to 20.
            if (JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path)) is { } value)
            {
                if (!BufferChoices.Contains(value.BufferSeconds)) value.BufferSeconds = 20;
                return value;
            }
        }
        catch { }
        return new();
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "preferences.json");
        // The new JSON goes to a .tmp file that then replaces the old one, so an interrupted write
        // leaves the previous file intact.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}
