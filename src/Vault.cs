/*
 * Stores SavedState as JSON in library.dat, encrypted with Windows DPAPI for the current user.
 * Unless another directory is given, it uses the same folder as AppInfo.DataDirectory.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldera.Windows;

/// <summary>Encrypted local persistence for the saved library state.</summary>
public sealed class Vault
{
    private readonly string path;
    public string DataDirectory { get; }

    public Vault(string? directory = null)
    {
        var root = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvaVio");
        Directory.CreateDirectory(root);
        DataDirectory = root;
        path = Path.Combine(root, "library.dat");
    }

    public SavedState Load()
    {
        if (!File.Exists(path)) return new();
        var protectedData = File.ReadAllBytes(path);
        // Only the same Windows user can decrypt, and a failed unprotect or bad JSON throws to the
        // caller instead of returning an empty state.
        var clear = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<SavedState>(clear) ?? new();
    }

    public void Save(SavedState state)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedData = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
        // The temp file replaces library.dat only after the write finishes, so a failed write
        // leaves the old file whole.
        File.WriteAllBytes(path + ".tmp", protectedData);
        File.Move(path + ".tmp", path, true);
    }
}
