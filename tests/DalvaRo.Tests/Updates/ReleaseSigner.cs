/*
 * Test doubles for the update path. ReleaseSigner makes installer bytes, release records and
 * envelopes signed with its own P-256 key, and UpdateServer returns fixed bytes per exact URL
 * while logging every request. An envelope from one signer fails verification under another
 * signer's PublicKey.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaRo.Updates;

namespace DalvaRo.Tests.Updates;

/// <summary>A P-256 key made for the test, signing release envelopes as the update server would.</summary>
public sealed class ReleaseSigner : IDisposable
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// PEM public key, given to the code under test as the trusted key.
    /// </summary>
    public string PublicKey => key.ExportSubjectPublicKeyInfoPem();

    public static byte[] Installer(int size = 4096)
    {
        var bytes = new byte[size];
        // A fixed seed of 7, so every call with the same size returns identical bytes.
        new Random(7).NextBytes(bytes);
        // Starts with MZ, the Windows executable header that the file check requires.
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        return bytes;
    }

    /// <summary>
    /// SHA-256 as lowercase hex and SHA-512 as Base64, both over the whole installer; Size is its
    /// byte length.
    /// </summary>
    public static NativeRelease Release(byte[] installer, UpdateProduct product, string version = "3.1.0") =>
        new(product.Id, "win-x64", version, product.AssetName(version), product.AssetUrl(version), installer.Length,
            Convert.ToHexStringLower(SHA256.HashData(installer)), Convert.ToBase64String(SHA512.HashData(installer)), "Faster transfers");

    /// <summary>
    /// Serializes with UpdateCatalog.Json, so the signed bytes match what the catalog reads.
    /// </summary>
    public string Envelope(NativeRelease release) => Envelope(JsonSerializer.SerializeToUtf8Bytes(release, UpdateCatalog.Json));

    /// <summary>
    /// The signature is DER-encoded ECDSA over SHA-256 of the exact payload bytes, so any change to
    /// the payload invalidates it.
    /// </summary>
    public string Envelope(byte[] payload) => JsonSerializer.Serialize(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    });

    public void Dispose() => key.Dispose();
}

/// <summary>Answers the update feed and asset URLs from a table; anything else is 404.</summary>
public sealed class UpdateServer(Dictionary<string, byte[]> routes) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The whole URL string is matched exactly, query included, and every request is logged
        // even when it gets a 404.
        string url = request.RequestUri!.ToString();
        Requests.Add(url);
        return Task.FromResult(routes.TryGetValue(url, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
}
