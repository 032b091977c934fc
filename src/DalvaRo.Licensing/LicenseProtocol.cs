using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalvaRo.Licensing;

/// <summary>
/// The installation's ECDSA P-256 device key and the signed lease the licensing service hands out.
/// A lease is <c>header.claims.signature</c> (base64url, ES256); the header's <c>kid</c> picks the
/// publisher's public key from <see cref="LicenseConfiguration.Keys"/>.
/// </summary>
public static class LicenseProtocol
{
    public static string CreatePrivateKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(key.ExportPkcs8PrivateKey());
    }

    static ECDsa Load(string privateKey)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        if (key.KeySize != 256) { key.Dispose(); throw new InvalidDataException("The installation key is invalid."); }
        return key;
    }

    public static string DeviceId(string privateKey)
    {
        using var key = Load(privateKey);
        return Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    public static string PublicKeyPem(string privateKey)
    {
        using var key = Load(privateKey);
        return key.ExportSubjectPublicKeyInfoPem();
    }

    public static string Sign(string privateKey, string text)
    {
        using var key = Load(privateKey);
        return Base64Url(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
    }

    public static string RequestProof(string privateKey, string path, byte[] body, long timestamp, string nonce) =>
        Sign(privateKey, $"DALVARO-REQUEST/1\nPOST\n{path}\n{timestamp}\n{nonce}\n{Base64Url(SHA256.HashData(body))}");

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string text)
    {
        var value = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
    }

    public static LicenseClaims Verify(string lease, IReadOnlyDictionary<string, string> keys, string device,
        string subject, long now, string issuer)
    {
        try
        {
            var parts = lease.Split('.');
            if (parts.Length != 3) throw new InvalidDataException("The access pass is malformed.");
            using var header = JsonDocument.Parse(FromBase64Url(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "ES256" ||
                header.RootElement.GetProperty("kid").GetString() is not { } kid || !keys.TryGetValue(kid, out var pem))
            {
                throw new InvalidDataException("The access pass was not signed by a known key.");
            }
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            if (key.KeySize != 256 || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                FromBase64Url(parts[2]), HashAlgorithmName.SHA256))
            {
                throw new InvalidDataException("The access pass signature is not valid.");
            }
            var claims = CommerceJson.Read<LicenseClaims>(FromBase64Url(parts[1]));
            if (claims.V != 1 || claims.Iss != issuer || claims.Aud != ProductTerms.Audience ||
                claims.Device != device || claims.Sub != subject)
            {
                throw new InvalidDataException("The access pass is not for this installation.");
            }
            if (claims.Iat > now + 60_000 || claims.Exp <= now || claims.Exp <= claims.Iat)
            {
                throw new InvalidDataException("The access pass has expired or is not yet valid.");
            }
            return claims;
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException or
            CryptographicException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("The access pass could not be verified.", error);
        }
    }
}
