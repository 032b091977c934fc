/*
 * Performs an unattended update from a handoff ticket. It checks the ticket file's location, name,
 * size, product and age, verifies the signed release envelope, and confirms this executable is the
 * cached installer for that release. It also checks the current installation and the parent
 * process. It then writes a ready marker, waits for the parent application to exit, installs the
 * embedded payload over the existing layout while reusing the recorded USB tools, and relaunches
 * the application. Exit code 0 means installed; any failure returns 5 after recording its message
 * in last-install.json.
 */
using DalvaRo.Updates;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace DalvaRo.Setup;

// Invoked by the signed application only after it has downloaded, verified and
// staged an installer. The application exits first so every executable and
// shell link in the product can be replaced without Windows Installer.
internal static class BackgroundInstall
{
    public static async Task<int> RunAsync(string ticketPath)
    {
        var layout = SetupProduct.Layout;
        var exited = false;
        UpdateHandoff? ticket = null;
        try
        {
            var root = Path.Combine(layout.DataDirectory, "Updates");
            UpdateCatalog.Inside(root, ticketPath);
            var name = Path.GetFileName(ticketPath);
            // The name must be handoff-{guid}.json. name[8..^5] drops the 8-character prefix and
            // the 5-character extension, so only the GUID text, in N format, is parsed.
            if (!name.StartsWith("handoff-", StringComparison.Ordinal) ||
                !name.EndsWith(".json", StringComparison.Ordinal) ||
                !Guid.TryParseExact(name[8..^5], "N", out _) ||
                new FileInfo(ticketPath).Length > UpdateCatalog.MaximumEnvelope + 16 * 1024)
                throw new InvalidDataException("Invalid update handoff.");
            var json = await File.ReadAllTextAsync(ticketPath);
            ticket = JsonSerializer.Deserialize<UpdateHandoff>(json, UpdateCatalog.Json)
                ?? throw new InvalidDataException("Missing update handoff.");
            // CreatedAt is in Unix milliseconds and must lie within 120 seconds of now in either
            // direction, so a ticket created 3 minutes ago is rejected.
            if (ticket.Product != SetupProduct.UpdateProduct.Id || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ticket.CreatedAt) > 120_000)
                throw new InvalidDataException("Expired or wrong update handoff.");
            var signing = UpdateSigning.Load();
            var release = UpdateCatalog.Verify(
                ticket.Envelope, signing.PublicKey, SetupProduct.UpdateProduct, new Version(SetupProduct.Version));
            // The signed release must name exactly this installer's three-part version, not just a
            // newer one.
            if (release.Version != SetupProduct.Version)
                throw new InvalidDataException("Installer and release version disagree.");
            var expectedInstaller = Path.Combine(root, release.Name);
            // This process must be the cached copy named by the release, so the file verified next
            // is the one actually running.
            if (!Path.GetFullPath(Environment.ProcessPath!).Equals(
                    Path.GetFullPath(expectedInstaller), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The background installer must run from the verified update cache.");
            await UpdateCatalog.VerifyFileAsync(expectedInstaller, release, CancellationToken.None);
            await Task.Run(() => WindowsPublisher.Verify(expectedInstaller, signing.Publisher));
            UpdateCatalog.RejectLinks(layout.ManifestPath);
            UpdateCatalog.RejectLinks(layout.ApplicationPath);
            var manifestJson = await File.ReadAllTextAsync(layout.ManifestPath);
            var installed = JsonSerializer.Deserialize<InstalledApplication>(manifestJson)
                ?? throw new InvalidDataException("No existing installation.");
            // The manifest must point at the expected application path, record an older version
            // than the release, and match the application's current hash; any mismatch stops
            // before anything is replaced.
            if (!Path.GetFullPath(installed.ApplicationPath).Equals(
                    Path.GetFullPath(layout.ApplicationPath), StringComparison.OrdinalIgnoreCase) ||
                UpdateCatalog.ParseVersion(installed.Version) >= UpdateCatalog.ParseVersion(release.Version) ||
                await InstallEngine.HashAsync(layout.ApplicationPath, CancellationToken.None) != installed.ApplicationSha256)
                throw new InvalidDataException("The installed application could not be verified for updating.");

            using var parent = Process.GetProcessById(ticket.ParentId);
            // Matching both start time and executable path ties the ticket's process ID to the
            // application instance that wrote it, not a later process reusing that ID.
            if (parent.StartTime.ToUniversalTime().Ticks != ticket.ParentStartedUtcTicks ||
                !Path.GetFullPath(parent.MainModule!.FileName).Equals(
                    Path.GetFullPath(layout.ApplicationPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unexpected update parent.");
            if (ticket.ReportPath is not null &&
                (!Path.IsPathFullyQualified(ticket.ReportPath) || !ticket.ReportPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !File.Exists(ticket.ReportPath)))
                throw new InvalidDataException("Saved report path is unavailable.");
            // The .ready file beside the ticket is written only after every check has passed.
            await File.WriteAllTextAsync(ticketPath + ".ready", "ready");
            // If the parent has not exited within 45 seconds the wait throws, exited stays false,
            // and the catch relaunches nothing.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await parent.WaitForExitAsync(deadline.Token);
            exited = true;
            if (SetupProduct.Registration.IsRunning(layout))
                throw new IOException("The app reopened before the update could install.");
            var tools = new ExistingTools(installed);
            await using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "SamsungSync.Payload.exe") ?? throw new IOException("Missing application payload.");
            // The desktop shortcut is kept only if one already exists.
            var shortcut = File.Exists(Path.Combine(layout.DesktopDirectory, layout.ProductName + ".lnk"));
            var result = await new InstallEngine(tools, SetupProduct.Registration, SetupProduct.Version)
                .InstallAsync(layout, payload, expectedInstaller, true, shortcut, null, CancellationToken.None);
            await InstallationReportingForSetup.RecordAsync("updated", result.Application.InstalledAt, CancellationToken.None);
            await WriteResult(layout, true, string.Join(" ", result.Warnings));
            Restart(layout, ticket.ReportPath);
            return 0;
        }
        catch (Exception error)
        {
            await WriteResult(layout, false, error.Message);
            // Relaunch only once the parent has exited, so a failure before that point leaves the
            // still-running application alone.
            if (exited && File.Exists(layout.ApplicationPath))
                Restart(layout, ticket?.ReportPath);
            return 5;
        }
    }

    /// <summary>
    /// Starts the installed application from its own directory; the report argument is added only
    /// for non-admin builds and only while that file still exists.
    /// </summary>
    private static void Restart(InstallLayout layout, string? report)
    {
        var start = new ProcessStartInfo(layout.ApplicationPath) { UseShellExecute = false, WorkingDirectory = layout.ApplicationDirectory };
        // UAC does not transfer this non-admin user's original application to
        // the elevated instance, so only a normal installation may resume it.
        if (!SetupProduct.IsAdmin && report is not null && File.Exists(report))
        {
            start.ArgumentList.Add("--report");
            start.ArgumentList.Add(report);
        }
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Writes version, success flag, detail and UTC time to Updates\last-install.json; IO and
    /// access errors are ignored so they do not change the exit code chosen by the caller.
    /// </summary>
    private static async Task WriteResult(InstallLayout layout, bool success, string detail)
    {
        try
        {
            var path = Path.Combine(layout.DataDirectory, "Updates", "last-install.json");
            UpdateCatalog.Inside(layout.DataDirectory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(
                new { version = SetupProduct.Version, success, detail, at = DateTimeOffset.UtcNow },
                UpdateCatalog.Json));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Gives the install engine the USB tools recorded in the existing manifest instead of
    /// installing them again. For non-admin builds the recorded path must equal the layout's adb
    /// path, exist and pass the link check, or the update stops with a message pointing to the
    /// normal installer.
    /// </summary>
    private sealed class ExistingTools : IUsbToolsInstaller
    {
        private readonly InstalledApplication installed;
        public ExistingTools(InstalledApplication installed) => this.installed = installed;
        public Task<UsbToolsResult> EnsureAsync(InstallLayout layout, IProgress<InstallProgress>? progress, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!SetupProduct.IsAdmin)
            {
                var expected = Path.GetFullPath(layout.AdbPath);
                if (!Path.GetFullPath(installed.UsbToolsPath).Equals(expected, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(layout.AdbPath))
                    throw new IOException("Existing USB tools are missing. Run the normal installer to repair them.");
                UpdateCatalog.RejectLinks(layout.AdbPath);
            }
            return Task.FromResult(new UsbToolsResult(installed.UsbToolsPath, installed.UsbToolsVersion, installed.UsbArchiveSha256));
        }
    }
}
