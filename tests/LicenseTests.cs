/*
 * Checks the license flow against the panel server shared through the Panel collection. The first
 * two tests reach that server at the URL from ServiceConfiguration.Load, so they need PanelFixture
 * to have started it; the other two use values built in place. Together they cover a live Check,
 * tamper detection in SignedEnvelope.Decode, the fifteen-minute trial window of AccessLease, and
 * how LicenseService.Read turns an assigned source into a SourceAssignment or an error flag.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldera.Windows;

namespace CyvaVio.Tests;

/// <summary>
/// Same collection as UpdateTests, so these tests share PanelFixture's server and never run in
/// parallel with them.
/// </summary>
[Collection("Panel")]
public sealed class LicenseTests
{
    [Fact]
    public async Task TheStandInRefusesThisPcAndTheLeaseStaysClosed()
    {
        using var service = new LicenseService();
        // Taken before Check, so the lease is measured from when the check began.
        var started = Environment.TickCount64;
        var reply = await service.Check(default, 0, "");
        var lease = new AccessLease();
        lease.Apply(reply, started);

        Assert.Equal("EXPIRED", reply.Status);
        // Code must be two groups of four uppercase hex digits joined by a dash, as in ABCD-1234.
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", reply.Code);
        Assert.False(lease.Permitted);
    }

    [Fact]
    public async Task AReplyChangedAfterSigningIsRefused()
    {
        using var http = new HttpClient();
        // Posts a device id directly to /license and keeps the raw envelope: Base64 JSON payload
        // plus a separate signature string.
        var envelope = await (await http.PostAsJsonAsync(ServiceConfiguration.Load().Url + "/license", new { deviceId = "teste" })).Content.ReadFromJsonAsync<JsonElement>();
        var payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Convert.FromBase64String(envelope.GetProperty("payload").GetString()!))!;
        // Status becomes ACTIVE and the payload is re-encoded while the original signature is
        // kept, so only the signature check can catch the change.
        payload["status"] = JsonSerializer.SerializeToElement("ACTIVE");
        var changed = JsonSerializer.SerializeToElement(new
        {
            payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)),
            signature = envelope.GetProperty("signature").GetString()
        });

        // Decoding with the configured public key must throw, because the signature no longer
        // matches the altered payload.
        Assert.Throws<CryptographicException>(() => SignedEnvelope.Decode(changed, ServiceConfiguration.Load().PublicKey, "windows-license"));
    }

    [Fact]
    public void ATrialLeaseLastsFifteenMinutesFromTheStartOfItsCheck()
    {
        var reply = new LicenseReply("TRIAL", "ABCD-1234", 0, null, false);
        var lease = new AccessLease();

        // Start times are in milliseconds: 14 minutes back is 840000 ms, still permitted; 15
        // minutes back is 900000 ms, already closed.
        lease.Apply(reply, Environment.TickCount64 - TimeSpan.FromMinutes(14).Ticks / TimeSpan.TicksPerMillisecond);
        Assert.True(lease.Permitted);
        lease.Apply(reply, Environment.TickCount64 - TimeSpan.FromMinutes(15).Ticks / TimeSpan.TicksPerMillisecond);
        Assert.False(lease.Permitted);
    }

    [Fact]
    public void AnAssignedSourceIsReadAndABadOneIsFlagged()
    {
        // Read takes the panel's JSON shape directly; this local function varies only the source
        // address.
        static LicenseReply Read(string address) => LicenseService.Read(JsonSerializer.SerializeToElement(new
        {
            status = "EXPIRED",
            code = "ABCD-1234",
            trialEndsAt = 0,
            sourceConfig = new { revision = 7, removed = false, source = new { name = "Painel", type = "xtream", address, user = "demo", password = "demo123" } }
        }));

        // The address is trimmed and cut back to the server, as BaseAddress does, before it enters
        // the assignment.
        var good = Read(" http://localhost:5170/player_api.php ");
        Assert.Equal(new SourceAssignment(7, false, new Source("Painel", "xtream", "http://localhost:5170", "demo", "demo123")), good.SourceConfig);
        Assert.False(good.SourceConfigError);

        // Without a scheme the address is refused; Read must flag SourceConfigError with a null
        // SourceConfig instead of throwing.
        var bad = Read("localhost:5170");
        Assert.Null(bad.SourceConfig);
        Assert.True(bad.SourceConfigError);
    }
}
