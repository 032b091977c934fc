using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaRo.Licensing;

namespace DalvaRo.Tests.Licensing;

/// <summary>An in-memory vault (DPAPI is Windows-only).</summary>
public sealed class MemoryVault : IProtectedVault
{
    public byte[]? Data;
    public byte[]? Read() => Data;
    public void Write(byte[] data) => Data = data;
    public void Forget() => Data = null;
    public CustomerActivation Activation => CommerceJson.Read<CustomerActivation>(Data);
}

/// <summary>The licence, sign-in and billing service: it always refuses, with the given status and body,
/// or cannot be reached at all (status null).</summary>
public sealed class RefusingService(HttpStatusCode? status, string body = "") : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        if (status is not { } code) throw new HttpRequestException("The service cannot be reached.");
        return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}

public static class Licensing
{
    /// <summary>The configuration the apps embed, read the way they read it.</summary>
    public static LicenseConfiguration ShippedConfiguration([CallerFilePath] string here = "") =>
        CommerceJson.Read<LicenseConfiguration>(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(here)!,
            "../../../src/DalvaRo.Licensing/SamsungSync.LicenseService.json")));

    public static LicenseClient Client(MemoryVault vault, RefusingService service) =>
        new(ShippedConfiguration(), vault, service);

    public static InstallationEnvironment Environment => new(new string('a', 64), "3.0.0", "Windows 11 · 10.0.26100");

    /// <summary>A vault holding a signed-in activation (a session, no lease).</summary>
    public static MemoryVault SignedIn() => new()
    {
        Data = JsonSerializer.SerializeToUtf8Bytes(new CustomerActivation(LicenseProtocol.CreatePrivateKey(),
            new string('s', 43), Guid.NewGuid().ToString(), null, null, 0, 0, null, null, 0, 0, null), CommerceJson.Options),
    };

    /// <summary>A lease signed with a throwaway key that only the refusal tests know.</summary>
    public static string Lease(ECDsa key, string kid, object claims)
    {
        static string Part(object value) => LicenseProtocol.Base64Url(JsonSerializer.SerializeToUtf8Bytes(value, CommerceJson.Options));
        var signed = Part(new { alg = "ES256", kid }) + "." + Part(claims);
        return signed + "." + LicenseProtocol.Base64Url(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }
}
