/*
 * Reads the service endpoint and its PEM public key from an embedded JSON resource, and checks
 * RSA-signed envelopes against that key. Decode verifies the signature before it parses anything.
 * It then rejects documents whose type field differs from the expected one. The caller owns the
 * returned document and must dispose it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldera.Windows;

public sealed record ServiceConfiguration(string Url, string PublicKey)
{
    public static ServiceConfiguration Load()
    {
        using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream("Peldera.Windows.service.json") ?? throw new InvalidOperationException("Serviço não configurado.");
        using var document = JsonDocument.Parse(stream);
        return new(document.RootElement.GetProperty("url").GetString()!.TrimEnd('/'), document.RootElement.GetProperty("publicKey").GetString()!);
    }
}

public static class SignedEnvelope
{
    public static JsonDocument Decode(JsonElement envelope, string publicKey, string type)
    {
        var payload = envelope.GetProperty("payload").GetString()!;
        // The size limit counts base64 characters and is checked before any key import or
        // verification work.
        if (payload.Length > 65_536) throw new InvalidDataException("Manifesto muito grande.");
        using var key = RSA.Create();
        key.ImportFromPem(publicKey);
        // The signature covers the UTF-8 bytes of the base64 text itself, not the decoded JSON
        // bytes.
        if (!key.VerifyData(System.Text.Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(envelope.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Assinatura inválida.");
        var document = JsonDocument.Parse(Convert.FromBase64String(payload));
        // The document is disposed before throwing because the caller never receives it.
        if (document.RootElement.GetProperty("type").GetString() != type) { document.Dispose(); throw new CryptographicException("Tipo de manifesto inválido."); }
        return document;
    }
}
