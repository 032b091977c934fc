/*
 * Builds a license client bound to this Windows PC and records its first installation once. Create
 * wraps a protected vault under the data directory and sets an environment of hashed machine
 * identity, version and OS label. EnsureFirstEventAsync sends one "installed" event unless history
 * exists, dated from the installer's JSON record when that date is plausible.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DalvaRo.Licensing;

[SupportedOSPlatform("windows")]
public static class WindowsInstallation
{
    public static async Task EnsureFirstEventAsync(LicenseClient client, string manifestPath, string version, CancellationToken ct)
    {
        if (client.HasInstallationHistory) return;
        var firstInstalledAt = DateTimeOffset.UtcNow;
        if (File.Exists(manifestPath))
        {
            // Records over 16 KiB are rejected before any read or parse.
            if (new FileInfo(manifestPath).Length > 16_384) throw new InvalidDataException("The installed application record is invalid.");
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, ct));
            var root = document.RootElement;
            // Falls back to installedAt, and GetProperty throws if that is also missing.
            var first = root.TryGetProperty("firstInstalledAt", out var explicitFirst) && explicitFirst.ValueKind == JsonValueKind.String
                ? explicitFirst : root.GetProperty("installedAt");
            // An unparsable, future or pre-1970 date leaves the current time.
            if (first.TryGetDateTimeOffset(out var parsed) && parsed <= firstInstalledAt && parsed >= DateTimeOffset.UnixEpoch) firstInstalledAt = parsed;
        }
        await client.RecordInstallationAsync("installed", version, firstInstalledAt, ct);
    }

    public static string MachineHash()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (cryptography?.GetValue("MachineGuid") is not string value || !Guid.TryParse(value, out var machineGuid))
            throw new IOException("Windows PC identity is unavailable. Contact ZALDEREN support before resetting activation.");
        // Only a SHA-256 digest of the labelled GUID is returned, as 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"DalvaRo Windows trial / v1\n{machineGuid:D}")));
    }

    public static LicenseClient Create(string dataDirectory, string version, LicenseConfiguration configuration)
    {
        var vault = new WindowsProtectedVault(Path.Combine(dataDirectory, "Activation"), "customer activation");
        var client = new LicenseClient(configuration, vault);
        var environment = new InstallationEnvironment(
            MachineHash(),
            version,
            $"Windows {(Environment.OSVersion.Version.Build >= 22000 ? "11" : "10")} · {Environment.OSVersion.Version}");
        client.ConfigureInstallation(environment);
        return client;
    }
}
