using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Peldera.Windows;

/// <summary>Status is TRIAL, ACTIVE, EXPIRED or BLOCKED; TrialEndsAt is Unix seconds, 0 when none.</summary>
public sealed record LicenseReply(string Status, string Code, long TrialEndsAt, SourceAssignment? SourceConfig, bool SourceConfigError);

/// <summary>The source the administrator assigned to this PC, or its removal.</summary>
public sealed record SourceAssignment(long Revision, bool Removed, Source? Source);

/// <summary>
/// Keeps the last reply of the service. A TRIAL or ACTIVE reply permits playback for 15 minutes
/// from the moment its check began.
/// </summary>
public sealed class AccessLease
{
    private const long DurationMilliseconds = 15 * 60 * 1000;
    private long startedTick;

    public LicenseReply? Reply { get; private set; }

    public bool Permitted =>
        Reply?.Status is "TRIAL" or "ACTIVE" && Environment.TickCount64 - startedTick < DurationMilliseconds;

    public void Apply(LicenseReply reply, long startedTick)
    {
        Reply = reply;
        this.startedTick = startedTick;
    }
}

/// <summary>Asks the service whether this PC may play.</summary>
public sealed class LicenseService : IDisposable
{
    private readonly ServiceConfiguration configuration = ServiceConfiguration.Load();
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<LicenseReply> Check(CancellationToken token, long managedRevision, string managedCode)
    {
        var request = new { applicationId = AppInfo.ApplicationId, deviceId = DeviceId(), versionName = AppInfo.VersionName, managedRevision, managedCode };
        using var response = await http.PostAsJsonAsync(configuration.Url + "/license", request, token);
        response.EnsureSuccessStatusCode();
        using var envelope = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        using var payload = SignedEnvelope.Decode(envelope.RootElement, configuration.PublicKey, "windows-license");
        return Read(payload.RootElement);
    }

    /// <summary>
    /// Reads a verified payload. A sourceConfig that can't be read into a SourceAssignment gives
    /// SourceConfig null and SourceConfigError true.
    /// </summary>
    public static LicenseReply Read(JsonElement payload)
    {
        SourceAssignment? assignment = null;
        var error = false;
        if (payload.TryGetProperty("sourceConfig", out var config) && config.ValueKind != JsonValueKind.Null)
        {
            try { assignment = Assignment(config); }
            catch { error = true; }
        }
        return new(payload.GetProperty("status").GetString()!, payload.GetProperty("code").GetString()!,
            payload.TryGetProperty("trialEndsAt", out var ends) ? ends.GetInt64() : 0, assignment, error);
    }

    /// <summary>Addresses are normalised as SourcePane does, so both compare alike.</summary>
    private static SourceAssignment Assignment(JsonElement config)
    {
        var removed = config.GetProperty("removed").GetBoolean();
        Source? source = null;
        if (!removed)
        {
            var value = config.GetProperty("source");
            var type = value.GetProperty("type").GetString();
            var address = value.GetProperty("address").GetString()!;
            source = new(value.GetProperty("name").GetString()!, type!,
                type switch
                {
                    "xtream" => CatalogClient.BaseAddress(address),
                    "m3u" => CatalogClient.HttpUri(address).AbsoluteUri,
                    _ => throw new SourceException("Tipo de fonte inválido.")
                },
                value.GetProperty("user").GetString() ?? "", value.GetProperty("password").GetString() ?? "");
        }
        return new(config.GetProperty("revision").GetInt64(), removed, source);
    }

    /// <summary>The id this PC sends with every check, made once and kept in the data folder.</summary>
    private static string DeviceId()
    {
        var path = Path.Combine(AppInfo.DataDirectory, "device.id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } known) return known;
        Directory.CreateDirectory(AppInfo.DataDirectory);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }

    public void Dispose() => http.Dispose();
}
