// Stand-in for the maker's service (the administrator's panel), for trying and testing the program
// on this machine. Its licence answer always refuses: a signed EXPIRED reply with a device code
// computed from the device id, never TRIAL or ACTIVE. It offers the newest zip of its releases
// folder as a signed windows-release and serves it over HTTPS with a certificate of its own.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peldera.Stubs.Panel;

public static class PanelServer
{
    /// <param name="url">The http address of src/service.json.</param>
    /// <param name="httpsUrl">Where the release packages are served.</param>
    public static WebApplication Create(string url, string httpsUrl, string releases, string keyPath)
    {
        var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(keyPath));
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = Certificate()));
        var app = builder.Build();
        app.Urls.Add(url);
        app.Urls.Add(httpsUrl);

        app.MapPost("/license", (JsonElement request) => Sign(key, new
        {
            type = "windows-license",
            status = "EXPIRED",
            code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.GetProperty("deviceId").GetString()!)))[..8].Insert(4, "-"),
            trialEndsAt = 0
        }));

        app.MapGet("/releases/windows", () =>
        {
            var newest = (Directory.Exists(releases) ? Directory.EnumerateFiles(releases, "*.zip") : [])
                .Select(file => (File: file, Match: Regex.Match(Path.GetFileName(file), @"\d+\.\d+\.\d+")))
                .Where(x => x.Match.Success)
                .OrderByDescending(x => Version.Parse(x.Match.Value))
                .FirstOrDefault();
            if (newest.File is null) return Results.NoContent();
            var name = Path.GetFileName(newest.File);
            var notes = Path.ChangeExtension(newest.File, ".txt");
            return Sign(key, new
            {
                type = "windows-release",
                applicationId = "com.peldera.player.windows",
                architecture = "x64",
                versionName = newest.Match.Value,
                packageSize = new FileInfo(newest.File).Length,
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.File))),
                exeSha256 = ExeHash(newest.File),
                packageUrl = $"{httpsUrl.TrimEnd('/')}/releases/files/{Uri.EscapeDataString(name)}",
                releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null
            });
        });

        app.MapGet("/releases/files/{name}", (string name) =>
        {
            var path = Path.Combine(releases, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
        });
        return app;
    }

    private static IResult Sign(RSA key, object payload) => Results.Json(Envelope(key, payload));

    /// <summary>{payload, signature}: RSA SHA-256 PKCS#1 over the UTF-8 bytes of the Base64 payload text.</summary>
    public static JsonElement Envelope(RSA key, object payload)
    {
        var text = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload));
        var signature = key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToElement(new { payload = text, signature = Convert.ToBase64String(signature) });
    }

    private static string ExeHash(string zip)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        var exe = archive.GetEntry("CyvaVio.exe");
        if (exe is null) return "";
        using var stream = exe.Open();
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A certificate for localhost kept in the current user's store, made once and trusted for the
    /// current user, so the client checks it as any other.
    /// </summary>
    private static X509Certificate2 Certificate()
    {
        const string subject = "CN=localhost, O=Panel stand-in";
        using var mine = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        mine.Open(OpenFlags.ReadWrite);
        var found = mine.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false)
            .FirstOrDefault(x => x.HasPrivateKey && x.NotAfter > DateTime.Now.AddDays(1));
        if (found is not null) return found;

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        mine.Add(certificate);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return certificate;
    }
}
