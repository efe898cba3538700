/*
 * Covers the update path of AppUpdater against the panel server shared through the Panel
 * collection. Check finds a newer release in the fixture's releases folder, Download fetches it,
 * verifies it and keeps it ready, and Install copies it into a program folder. Release writes a
 * zip into that folder after clearing earlier ones, so each test sees only the release it
 * published. The last two tests call UpdateProtocol directly. They check that signed offers for
 * another architecture or over plain http are refused, and so are archives that climb out of their
 * folder or lack the program. Each test gets its own data folder, deleted in Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Peldera.Stubs.Panel;
using Peldera.Windows;

namespace CyvaVio.Tests;

[Collection("Panel")]
public sealed class UpdateTests(PanelFixture panel) : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test starts with an empty data folder.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory().FullName;

    private sealed class Recorder : IProgress<int>
    {
        /// <summary>
        /// Keeps every reported percentage so tests can check the first and last values.
        /// </summary>
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    private static ServiceConfiguration Service => ServiceConfiguration.Load();

    private string Release(string version, string exe, params string[] names)
    {
        // Only one release stays in the folder at a time, so Check sees just the zip written here.
        foreach (var old in Directory.GetFiles(panel.Releases)) File.Delete(old);
        var path = Path.Combine(panel.Releases, $"CyvaVio-{version}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The exe entry comes first and holds the given exe text; every other entry holds its own
        // name as content.
        foreach (var name in names.Prepend("CyvaVio.exe"))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name == "CyvaVio.exe" ? exe : name);
        return path;
    }

    [Fact]
    public async Task ANewerReleaseIsDownloadedKeptReadyAndInstalled()
    {
        Release("1.2.0", "nova", "lib/vlc.dll");
        using var updater = new AppUpdater(Service, data, new Version(1, 0, 0, 0));
        var offer = await updater.Check(default);
        Assert.Equal("1.2.0", offer?.VersionName);

        var progress = new Recorder();
        var ready = await updater.Download(offer!, progress, default);
        Assert.Equal(0, progress.Values[0]);
        Assert.Equal(100, progress.Values[^1]);
        // GetReady keeps returning the downloaded update until Install consumes it.
        Assert.Equal(ready.Folder, updater.GetReady()?.Folder);

        var program = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(program, "CyvaVio.exe"), "antiga");
        // Install replaces the exe, keeps the previous one beside it with .old appended, adds
        // subfolders from the zip, and clears the ready update.
        updater.Install(ready, program);
        Assert.Equal("nova", File.ReadAllText(Path.Combine(program, "CyvaVio.exe")));
        Assert.Equal("antiga", File.ReadAllText(Path.Combine(program, "CyvaVio.exe.old")));
        Assert.True(File.Exists(Path.Combine(program, "lib", "vlc.dll")));
        Assert.Null(updater.GetReady());
        Directory.Delete(program, true);
    }

    [Fact]
    public async Task APackageThatDiffersFromTheOfferIsRefusedAndNothingIsReady()
    {
        var path = Release("1.3.0", "nova");
        using var updater = new AppUpdater(Service, data, new Version(1, 0, 0, 0));
        var offer = await updater.Check(default);
        // Same version with a different exe replaces the zip the offer was taken from, before
        // Download runs.
        Release("1.3.0", "trocada");

        // The fetched package no longer matches the offer, so Download throws and leaves no
        // updates folder under data.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Download(offer!, new Recorder(), default));
        Assert.Null(updater.GetReady());
        Assert.False(Directory.Exists(Path.Combine(data, "updates")));
    }

    [Fact]
    public async Task NoOfferWhenNothingNewerIsPublished()
    {
        using var updater = new AppUpdater(Service, data, new Version(1, 4, 0, 0));
        foreach (var old in Directory.GetFiles(panel.Releases)) File.Delete(old);
        Assert.Null(await updater.Check(default));

        Release("1.4.0", "mesma");
        Assert.Null(await updater.Check(default));
    }

    [Theory]
    [InlineData("arm64", "https://localhost:5181/pacote.zip")]
    [InlineData("x64", "http://localhost:5181/pacote.zip")]
    public void OffersForAnotherArchitectureOrOverHttpAreRefused(string architecture, string packageUrl)
    {
        // A fresh key signs the offer and its public half goes to Verify, so the signature is
        // valid and only the architecture or the http scheme can cause the refusal.
        using var key = RSA.Create(2048);
        var envelope = PanelServer.Envelope(key, new
        {
            type = "windows-release", applicationId = AppInfo.ApplicationId, architecture, versionName = "2.0.0", packageSize = 10,
            sha256 = new string('a', 64), exeSha256 = new string('b', 64), packageUrl
        });

        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(envelope, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Theory]
    [InlineData("../fora.txt")]
    [InlineData("leiame.txt")]
    public void PackagesThatClimbOutOrLackTheProgramAreRefused(string name)
    {
        var archive = Path.Combine(data, "pacote.zip");
        // The zip holds one empty entry: either one pointing above the target folder or one that
        // is not the program file.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) zip.CreateEntry(name);

        Assert.Throws<InvalidDataException>(() => UpdateProtocol.Extract(archive, Path.Combine(data, "destino")));
        // ../fora.txt extracted into destino would land at data/fora.txt, which must not exist
        // afterwards.
        Assert.False(File.Exists(Path.Combine(data, "fora.txt")));
    }

    /// <summary>
    /// Recursive, so any ready update that Download left under data goes too.
    /// </summary>
    public void Dispose() => Directory.Delete(data, true);
}
