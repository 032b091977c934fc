/*
 * Checks lease verification, the shipped licence configuration and endpoint validation, using
 * leases that Licensing.Lease builds from throwaway P-256 keys. Each refusal case starts from a
 * lease that verifies and changes one thing, so the expected InvalidDataException can only come
 * from that change. Times are milliseconds measured against the fixed value Now, which is passed
 * to Verify, so the results never depend on the machine's clock.
 */
using System.Security.Cryptography;
using DalvaRo.Licensing;

namespace DalvaRo.Tests.Licensing;

public class LicenseProtocolTests
{
    const string Issuer = "https://messenger.sync-vendor.example/samsung-sync";
    /// <summary>
    /// Fixed clock in milliseconds: by default Claims sets the expiry one hour after it (3_600_000)
    /// and the issue time one second before it (1_000).
    /// </summary>
    const long Now = 1_800_000_000_000;

    /// <summary>
    /// Builds the claims object signed into a lease; accessUntil copies exp, so changing the expiry
    /// changes both.
    /// </summary>
    static object Claims(string device, long exp = Now + 3_600_000, string aud = ProductTerms.Audience, string iss = Issuer,
        string sub = "subject", long iat = Now - 1_000) =>
        new { v = 1, iss, aud, sub, device, plan = "trial", iat, exp, accessUntil = exp, features = new[] { "archive" } };

    [Theory]
    [InlineData("malformed")]
    [InlineData("not base64")]
    [InlineData("tampered")]
    [InlineData("expired")]
    [InlineData("not yet issued")]
    [InlineData("wrong device")]
    [InlineData("wrong subject")]
    [InlineData("wrong audience")]
    [InlineData("wrong issuer")]
    [InlineData("unknown key id")]
    [InlineData("signed by another key")]
    public void Verify_refuses_a_lease_that_is_not_for_this_installation(string fault)
    {
        // A throwaway key of this test only, passed as Verify's keys: Verify's own rule, not the licence check.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Verify looks up keys by key id, and only "test" is present here, which is what the
        // unknown-key-id case relies on.
        var keys = new Dictionary<string, string> { ["test"] = key.ExportSubjectPublicKeyInfoPem() };
        // A device id derived from a newly created private key, so the id is fresh in every run.
        var device = LicenseProtocol.DeviceId(LicenseProtocol.CreatePrivateKey());
        var good = Licensing.Lease(key, "test", Claims(device));
        // The unchanged lease must verify first, so each refusal below comes from its single
        // change.
        Assert.Equal(device, LicenseProtocol.Verify(good, keys, device, "subject", Now, Issuer).Device); // control

        // A lease has three dot-separated parts: header, claims, and a signature over the text
        // "header.claims".
        var parts = good.Split('.');
        // Malformed drops the signature part. Tampered splices in the claims of a lease that
        // expires a day later (86_400_000) but keeps the old signature. Expired sets exp equal to
        // Now, so a lease is refused at its exact expiry. Not-yet-issued puts iat ten minutes
        // ahead (600_000). The last case signs with a key whose public half is not in keys.
        var lease = fault switch
        {
            "malformed" => parts[0] + "." + parts[1],
            "not base64" => parts[0] + ".%%%." + parts[2],
            "tampered" => parts[0] + "." + Licensing.Lease(key, "test", Claims(device, exp: Now + 86_400_000)).Split('.')[1] + "." + parts[2],
            "expired" => Licensing.Lease(key, "test", Claims(device, exp: Now)),
            "not yet issued" => Licensing.Lease(key, "test", Claims(device, iat: Now + 600_000)),
            "wrong device" => Licensing.Lease(key, "test", Claims(new string('0', 64))),
            "wrong subject" => Licensing.Lease(key, "test", Claims(device, sub: "someone else")),
            "wrong audience" => Licensing.Lease(key, "test", Claims(device, aud: "dalvaro-android")),
            "wrong issuer" => Licensing.Lease(key, "test", Claims(device, iss: "https://messenger.vendor.example/samsung-sync")),
            "unknown key id" => Licensing.Lease(key, "other", Claims(device)),
            _ => Licensing.Lease(other, "test", Claims(device)),
        };
        Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(lease, keys, device, "subject", Now, Issuer));
    }

    [Fact]
    public void The_shipped_configuration_trusts_the_publisher_and_its_placeholder_key_accepts_no_lease()
    {
        // Reads the same JSON file the apps embed; Validate must return the issuer as the trusted
        // endpoint.
        var configuration = Licensing.ShippedConfiguration();
        Assert.Equal(Issuer, configuration.Validate().AbsoluteUri);
        // Exactly one key, and its text carries a placeholder marker rather than a usable key.
        var (kid, placeholder) = Assert.Single(configuration.Keys);
        Assert.Contains("PLACEHOLDER", placeholder);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var device = LicenseProtocol.DeviceId(LicenseProtocol.CreatePrivateKey());
        // The lease uses the shipped key id, so it is refused because the key does not verify it,
        // not because the id is unknown.
        Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(Licensing.Lease(key, kid, Claims(device)),
            configuration.Keys, device, "subject", Now, Issuer));
    }

    [Theory]
    [InlineData("https://messenger.vendor.example/samsung-sync")]
    [InlineData("http://messenger.sync-vendor.example/samsung-sync")]
    [InlineData("https://messenger.sync-vendor.example:8443/samsung-sync")]
    [InlineData("https://messenger.sync-vendor.example/samsung-sync?via=proxy")]
    [InlineData("https://messenger.sync-vendor.example/other")]
    [InlineData("https://user@messenger.sync-vendor.example/samsung-sync")]
    [InlineData("http://localhost/samsung-sync")]
    public void Validate_refuses_an_untrusted_service(string endpoint)
    {
        // Each endpoint differs from the issuer in one part: host, scheme, port, query, path, user
        // info, or a local host.
        var keys = Licensing.ShippedConfiguration().Keys;
        Assert.Throws<InvalidDataException>(() => new LicenseConfiguration(endpoint, keys).Validate());
        // An empty key list is refused even for the trusted endpoint; this runs again for every
        // endpoint case.
        Assert.Throws<InvalidDataException>(() => new LicenseConfiguration(Issuer, []).Validate());
    }
}
