/*
 * Records an install, update or uninstall event with the licensing client and returns a sentence
 * for the setup UI to show. The event is stored locally first, and only the network report may
 * fail softly. Reporting errors come back as text rather than exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalvaRo.Setup;

internal static class InstallationReportingForSetup
{
    public static async Task<string> RecordAsync(string kind, DateTimeOffset at, CancellationToken ct)
    {
        // Admin builds skip reporting and return an empty reminder.
        if (SetupProduct.IsAdmin) return "";
        try
        {
            using var embedded = typeof(SetupProduct).Assembly.GetManifestResourceStream("SamsungSync.LicenseService.json")
                ?? throw new IOException("The installation service configuration is missing.");
            using var memory = new MemoryStream();
            embedded.CopyTo(memory);
            using var client = DalvaRo.Licensing.WindowsInstallation.Create(
                SetupProduct.Layout.DataDirectory, SetupProduct.Version,
                DalvaRo.Licensing.CommerceJson.Read<DalvaRo.Licensing.LicenseConfiguration>(memory.ToArray()));
            // Updates and uninstalls first make sure an initial installation event exists, using
            // the installed manifest.
            if (kind != "installed")
                await DalvaRo.Licensing.WindowsInstallation.EnsureFirstEventAsync(
                    client, SetupProduct.Layout.ManifestPath, SetupProduct.Version, CancellationToken.None);
            // Recording and the first-event check use CancellationToken.None, so ct can only
            // interrupt the network report below.
            await client.RecordInstallationAsync(kind, SetupProduct.Version, at, CancellationToken.None);
            try { await client.ReportInstallationAsync(ct); }
            catch (Exception offline) when (offline is IOException or HttpRequestException or OperationCanceledException)
            { return "Installation history is saved for retry. Connect to the internet in the app to verify the original trial."; }
            if (kind == "uninstalled") return "Uninstall logged. The original trial and saved files are preserved.";
            return DalvaRo.Licensing.AccessPresentation.Create(
                client.State, client.EffectiveNow, client.CanUseDeviceMedia).Detail;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        { return "The app is installed, but installation reporting needs attention. Open the app to retry. " + error.Message; }
    }
}
