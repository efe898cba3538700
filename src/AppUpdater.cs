using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Peldera.Windows;

/// <summary>A verified update, extracted into Folder and waiting for the next start.</summary>
public sealed record ReadyUpdate(UpdatePackage Package, string Folder);

/// <summary>Finds, downloads and installs the signed releases that the service offers.</summary>
public sealed class AppUpdater(ServiceConfiguration configuration, string dataDirectory, Version currentVersion) : IDisposable
{
    private readonly HttpClient http = new();
    private string Updates => Path.Combine(dataDirectory, "updates");
    private string OfferPath => Path.Combine(Updates, "ready.json");

    /// <summary>The verified offer of the service, when it is newer than this version.</summary>
    public async Task<UpdatePackage?> Check(CancellationToken token)
    {
        using var response = await http.GetAsync(configuration.Url + "/releases/windows", token);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        using var envelope = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        var package = UpdateProtocol.Verify(envelope.RootElement, configuration.PublicKey);
        return package.Version > currentVersion ? package : null;
    }

    /// <summary>
    /// Downloads and extracts the package, then records its envelope so that GetReady finds it
    /// after a restart. A failure throws and leaves no ready update behind.
    /// </summary>
    public async Task<ReadyUpdate> Download(UpdatePackage package, IProgress<int> progress, CancellationToken token)
    {
        if (Directory.Exists(Updates)) Directory.Delete(Updates, true);
        Directory.CreateDirectory(Updates);
        var archive = Path.Combine(Updates, "package.zip");
        try
        {
            using (var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = File.Create(archive);
                var buffer = new byte[81920];
                long received = 0;
                int read, reported = 0;
                progress.Report(0);
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += read;
                    if (received > package.Size) throw new InvalidDataException("Pacote maior que o anunciado.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    var percent = (int)(received * 100 / package.Size);
                    if (percent != reported) progress.Report(reported = percent);
                }
            }
            if (new FileInfo(archive).Length != package.Size || !UpdateProtocol.HashMatches(archive, package.Sha256))
                throw new InvalidDataException("Pacote diferente do anunciado.");
            var folder = Path.Combine(Updates, package.VersionName);
            UpdateProtocol.Extract(archive, folder);
            if (!UpdateProtocol.HashMatches(Path.Combine(folder, "CyvaVio.exe"), package.ExeSha256))
                throw new InvalidDataException("Executável diferente do anunciado.");
            File.Delete(archive);
            File.WriteAllText(OfferPath, package.Envelope.GetRawText());
            return new(package, folder);
        }
        catch
        {
            Directory.Delete(Updates, true);
            throw;
        }
    }

    /// <summary>The recorded update, verified again; null when there is none or it no longer holds.</summary>
    public ReadyUpdate? GetReady()
    {
        try
        {
            using var envelope = JsonDocument.Parse(File.ReadAllText(OfferPath));
            var package = UpdateProtocol.Verify(envelope.RootElement, configuration.PublicKey);
            var folder = Path.Combine(Updates, package.VersionName);
            return package.Version > currentVersion && UpdateProtocol.HashMatches(Path.Combine(folder, "CyvaVio.exe"), package.ExeSha256)
                ? new(package, folder)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Copies the update over the program's folder. Each file it replaces is moved aside first,
    /// since Windows lets a running program be renamed but not overwritten. The record is removed,
    /// so the update is installed once.
    /// </summary>
    public void Install(ReadyUpdate update, string programDirectory)
    {
        foreach (var file in Directory.EnumerateFiles(update.Folder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(programDirectory, Path.GetRelativePath(update.Folder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                File.Delete(target + ".old");
                File.Move(target, target + ".old");
            }
            File.Copy(file, target);
        }
        File.Delete(OfferPath);
    }

    public void Dispose() => http.Dispose();
}
