/*
 * Checks a signed Windows release description and unpacks its zip. Verify reads the decoded
 * payload, checks it and returns an UpdatePackage. HashMatches compares a downloaded file with
 * that package's hash. Extract then unpacks entry by entry and throws InvalidDataException at the
 * first entry it rejects.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peldera.Windows;

public sealed record UpdatePackage(
    Version Version,
    string VersionName,
    Uri Url,
    long Size,
    string Sha256,
    string ExeSha256,
    string Notes,
    JsonElement Envelope);

public static class UpdateProtocol
{
    public const long MaximumPackageBytes = 256L * 1024 * 1024;

    public static UpdatePackage Verify(JsonElement envelope, string publicKey)
    {
        // publicKey and the "windows-release" argument go to SignedEnvelope.Decode, and the
        // returned document is disposed when Verify returns.
        using var payload = SignedEnvelope.Decode(envelope, publicKey, "windows-release");
        var root = payload.RootElement;

        if (root.GetProperty("applicationId").GetString() != AppInfo.ApplicationId ||
            root.GetProperty("architecture").GetString() != "x64")
            throw new InvalidDataException("Pacote incompatível com o Windows x64.");

        var text = root.GetProperty("versionName").GetString()!;
        if (!Regex.IsMatch(text, @"^\d+\.\d+\.\d+$") || !Version.TryParse(text, out var version))
            throw new InvalidDataException("Versão inválida.");

        var uri = CatalogClient.HttpUri(root.GetProperty("packageUrl").GetString()!);
        var size = root.GetProperty("packageSize").GetInt64();
        var hash = root.GetProperty("sha256").GetString()!;
        var exeHash = root.GetProperty("exeSha256").GetString()!;
        // Size must be from 1 byte to 256 MiB, and either hex letter case passes because
        // HashMatches ignores case.
        if (uri.Scheme != Uri.UriSchemeHttps || size <= 0 || size > MaximumPackageBytes ||
            !Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$") ||
            !Regex.IsMatch(exeHash, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Metadados de atualização inválidos.");
        
        // Missing or null releaseNotes become an empty string, and the envelope is cloned so the
        // record no longer depends on the caller's JsonDocument.
        return new(AppInfo.Normalize(version), text, uri, size, hash, exeHash,
            root.TryGetProperty("releaseNotes", out var notes) ? notes.GetString() ?? "" : "",
            envelope.Clone());
    }

    public static bool HashMatches(string file, string expected)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public static void Extract(string archivePath, string destination)
    {
        // The trailing separator stops the later prefix check from accepting a sibling folder such
        // as "dest2" for "dest".
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);

        using var zip = ZipFile.OpenRead(archivePath);
        if (zip.Entries.Count > 5000)
            throw new InvalidDataException("Pacote contém arquivos demais.");

        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            // Each segment is cut at its first dot before matching, so "nul.txt" and
            // "dir/COM1.log" count as Windows device names.
            if (name.Split('/').Any(s => Regex.IsMatch(s.Split('.')[0],
                "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9]|CONIN\\$|CONOUT\\$)$",
                RegexOptions.IgnoreCase)))
                throw new InvalidDataException("Nome de arquivo reservado no pacote.");

            // Rejects colons, absolute paths, "." and ".." segments, segments ending in a space or
            // dot, Unix symlink modes in the high attribute bits, and the Windows reparse-point
            // flag.
            if (name.Length == 0 || name.Contains(':') || name.StartsWith('/') ||
                name.Split('/').Any(s => s is ".." or "." || s.EndsWith(' ') || s.EndsWith('.')) ||
                ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                ((entry.ExternalAttributes & 0x0400) != 0))
                throw new InvalidDataException("Caminho inválido no pacote.");

            var target = Path.GetFullPath(Path.Combine(root, name));
            // Full targets are compared case-insensitively, so entries differing only in case or
            // slash direction count as duplicates.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !names.Add(target))
                throw new InvalidDataException("Pacote contém caminhos inválidos ou duplicados.");

            // Declared uncompressed lengths are summed with overflow checking and capped at 1 GiB
            // across all entries.
            total = checked(total + entry.Length);
            if (total > 1024L * 1024 * 1024)
                throw new InvalidDataException("Pacote descompactado excede o limite.");

            if (name.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, false);
            }
        }

        // Files written before a failed check stay on disk, and the result must contain
        // CyvaVio.exe at its root.
        if (!File.Exists(Path.Combine(root, "CyvaVio.exe")))
            throw new InvalidDataException("Executável ausente no pacote.");
    }
}
