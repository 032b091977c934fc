/*
 * Covers envelope verification in UpdateCatalog, the content rules on a signed release, the checks
 * on a downloaded installer file, the UpdateInstallPolicy.CanInstall decision table, and the
 * embedded signing key. Releases are built from one seeded installer and signed by a test
 * ReleaseSigner, so every refusal case in the content table carries a valid signature and fails on
 * content alone. The temporary folder holds the installer files and is deleted on dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaRo.Updates;

namespace DalvaRo.Tests.Updates;

public sealed class UpdateCatalogTests : IDisposable
{
    private static readonly Version Current = new(3, 0, 0);
    private readonly ReleaseSigner signer = new();
    private readonly byte[] installer = ReleaseSigner.Installer();
    private readonly string folder = Directory.CreateTempSubdirectory("dalvaro-update-").FullName;

    [Fact]
    public void Signed_envelope_is_accepted_and_a_changed_payload_or_other_key_is_refused()
    {
        var release = ReleaseSigner.Release(installer, UpdateProduct.Desktop);
        string envelope = signer.Envelope(release);

        var verified = UpdateCatalog.Verify(envelope, signer.PublicKey, UpdateProduct.Desktop, Current);
        // Verify returns the same release apart from Changes, which is left out of the comparison.
        Assert.Equal(release with { Changes = verified.Changes }, verified);

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release, UpdateCatalog.Json);
        using var document = JsonDocument.Parse(envelope);
        string signature = document.RootElement.GetProperty("signature").GetString()!;
        // Rewrites the payload text but keeps the signature of the original bytes.
        byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("Faster", "Slower"));
        string tampered = JsonSerializer.Serialize(new { payload = Convert.ToBase64String(changed), signature });
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(tampered, signer.PublicKey, UpdateProduct.Desktop, Current));

        using var other = new ReleaseSigner();
        // The envelope is untouched, but it is checked against a different key.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(envelope, other.PublicKey, UpdateProduct.Desktop, Current));
        // A payload that is not Base64 and no signature at all.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify("{\"payload\":\"not base64\"}", signer.PublicKey, UpdateProduct.Desktop, Current));
    }

    [Theory]
    [InlineData("product")]
    [InlineData("runtime")]
    [InlineData("older")]
    [InlineData("name")]
    [InlineData("url")]
    [InlineData("small")]
    [InlineData("sha256")]
    [InlineData("sha512")]
    public void Signed_release_for_another_product_older_version_or_bad_asset_is_refused(string fault)
    {
        // Each fault is properly signed, so the refusal comes from content: another product,
        // another runtime, version 2.9.9 below the running 3.0.0, a different asset name or host,
        // a size of 1000 against 4096 bytes, a non-hex character ending the SHA-256, and a SHA-512
        // that decodes to 32 bytes instead of 64.
        var good = ReleaseSigner.Release(installer, UpdateProduct.Desktop);
        var release = fault switch
        {
            "product" => ReleaseSigner.Release(installer, UpdateProduct.Admin),
            "runtime" => good with { Runtime = "win-arm64" },
            "older" => ReleaseSigner.Release(installer, UpdateProduct.Desktop, "2.9.9"),
            "name" => good with { Name = "Other-Setup-3.1.0.exe" },
            "url" => good with { Url = "https://elsewhere.example/Samsung-Sync-Setup-3.1.0.exe" },
            "small" => good with { Size = 1000 },
            "sha256" => good with { Sha256 = good.Sha256[..63] + "g" },
            _ => good with { Sha512 = Convert.ToBase64String(new byte[32]) },
        };
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(signer.Envelope(release), signer.PublicKey, UpdateProduct.Desktop, Current));
    }

    [Fact]
    public async Task VerifyFileAsync_checks_size_header_sha256_and_sha512()
    {
        var release = ReleaseSigner.Release(installer, UpdateProduct.Desktop);
        string file = Path.Combine(folder, release.Name);
        await File.WriteAllBytesAsync(file, installer);
        // The unchanged file passes every check.
        await UpdateCatalog.VerifyFileAsync(file, release, CancellationToken.None);

        async Task<string> Refusal(byte[] bytes, NativeRelease expected)
        {
            await File.WriteAllBytesAsync(file, bytes);
            return (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCatalog.VerifyFileAsync(file, expected, CancellationToken.None))).Message;
        }

        // One byte short: 4095 bytes against the signed 4096.
        Assert.Equal("Incomplete update file.", await Refusal(installer[..^1], release));
        byte[] notExe = (byte[])installer.Clone();
        notExe[0] = (byte)'P';
        // The release is rebuilt from the changed bytes, so size and hashes match and only the
        // missing MZ header is refused.
        Assert.Equal("The update is not a Windows installer.", await Refusal(notExe, ReleaseSigner.Release(notExe, UpdateProduct.Desktop)));
        byte[] changed = (byte[])installer.Clone();
        changed[^1] ^= 1;
        // The file matches only the SHA-512 here and only the SHA-256 (in uppercase hex) below, so
        // matching one hash is not enough.
        Assert.Equal("Update checksum mismatch.", await Refusal(changed, release with { Sha512 = Convert.ToBase64String(SHA512.HashData(changed)) }));
        Assert.Equal("Update checksum mismatch.", await Refusal(changed, release with { Sha256 = Convert.ToHexString(SHA256.HashData(changed)) }));
    }

    /// <summary>
    /// Columns are verified, installed, busy, transfer, window, active, idle minutes, requested and
    /// expected. A background install passes at 3 idle minutes with the app not in front, but not
    /// at 2. A user request bypasses the idle and foreground rules, but not the other five.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, false, false, 3, false, true)]   // idle in the background for 3 minutes
    [InlineData(true, true, false, false, false, false, 2, false, false)]  // not idle long enough
    [InlineData(true, true, false, false, false, true, 60, false, false)]  // app in front
    [InlineData(true, true, false, false, false, true, 0, true, true)]     // user asked for it
    [InlineData(false, true, false, false, false, false, 60, true, false)] // not verified
    [InlineData(true, false, false, false, false, false, 60, true, false)] // not an installed copy
    [InlineData(true, true, true, false, false, false, 60, true, false)]   // busy
    [InlineData(true, true, false, true, false, false, 60, true, false)]   // transfer running
    [InlineData(true, true, false, false, true, false, 60, true, false)]   // a dialog of the app is open
    public void CanInstall_rules(bool verified, bool installed, bool busy, bool transfer, bool window, bool active, int idleMinutes, bool requested, bool expected) =>
        Assert.Equal(expected, UpdateInstallPolicy.CanInstall(verified, installed, busy, transfer, window, active, TimeSpan.FromMinutes(idleMinutes), requested));

    [Fact]
    public void UpdateSigning_Load_reads_the_embedded_P256_key_and_publisher()
    {
        // Reads the key and publisher that ship with the app.
        var signing = UpdateSigning.Load();
        Assert.Equal("CymeDex", signing.Publisher);
        using var key = ECDsa.Create();
        key.ImportFromPem(signing.PublicKey);
        Assert.Equal(256, key.KeySize);
        // The embedded PEM holds no private key, so exporting private parameters throws.
        Assert.Throws<CryptographicException>(() => key.ExportParameters(includePrivateParameters: true));
        // An envelope signed by any other key is refused under the shipped key.
        string forged = signer.Envelope(ReleaseSigner.Release(installer, UpdateProduct.Desktop));
        // The shipped key accepts no envelope from the test signer.
        Assert.Throws<InvalidDataException>(() => UpdateCatalog.Verify(forged, signing.PublicKey, UpdateProduct.Desktop, Current));
    }

    public void Dispose()
    {
        signer.Dispose();
        // Removes the installer files written by
        // VerifyFileAsync_checks_size_header_sha256_and_sha512.
        Directory.Delete(folder, recursive: true);
    }
}
