/*
 * Installs one application executable from a stream into an installation layout, sets up the
 * Android platform-tools beside it, and removes the installation again. InstallAsync checks
 * preconditions and copies the payload into a GUID-named stage folder under the data directory. It
 * then asks an IUsbToolsInstaller to make sure the tools are present, swaps the executable in, and
 * copies the running installer into place. It writes a JSON manifest through a temporary file, and
 * restores the earlier files if anything fails before that manifest is moved into place. Paths
 * supplies the containment, reparse-point and zip extraction checks. OfficialUsbToolsInstaller
 * downloads and extracts the tools, then runs them to verify them.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalvaRo.Setup;

/// <summary>Orchestrates the application installation and USB tools acquisition.</summary>
public sealed class InstallEngine(IUsbToolsInstaller tools, IInstallRegistration registration, string productVersion = InstallEngine.Version)
{
    /// <summary>
    /// Default product version, written to the manifest and passed to registration when the caller
    /// supplies no other value.
    /// </summary>
    public const string Version = "0.7.0";
    private readonly IUsbToolsInstaller _tools = tools;
    private readonly IInstallRegistration _registration = registration;
    private readonly string _productVersion = productVersion;

    /// <summary>
    /// Returns the written manifest record plus warnings. Progress runs 4, then the tools
    /// installer's values, then 83, 96 and 100. A registration failure after commit becomes a
    /// warning instead of an error, because the files are already in place.
    /// </summary>
    public async Task<InstallResult> InstallAsync(InstallLayout layout, Stream applicationPayload, string installerPath, bool licenseAccepted, bool desktopShortcut, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        ValidateLayout(layout);
        if (!licenseAccepted) throw new InvalidOperationException("Accept the Android SDK License Agreement before setting up the USB tools.");
        if (_registration.IsRunning(layout)) throw new IOException("Close ADL Phone Sync before installing or updating it.");
        // A non-empty folder with no manifest is treated as someone else's files, so the install
        // stops. An empty folder, or a folder that has a manifest, goes ahead.
        if (Directory.Exists(layout.ApplicationDirectory) && Directory.EnumerateFileSystemEntries(layout.ApplicationDirectory).Any() && !File.Exists(layout.ManifestPath))
            throw new IOException("The installation folder contains files from an unknown installation. No files have been overwritten.");
        // Only the volume holding the application directory is checked. 500 MB here is 524,288,000
        // bytes.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(layout.ApplicationDirectory))!);
        if (drive.AvailableFreeSpace < 500L * 1024 * 1024) throw new IOException("At least 500 MB of free disk space is needed for installation.");
        Paths.RejectLinks(layout.DataDirectory);
        // The "N" format gives 32 hex digits without hyphens, which is the exact shape
        // RemoveOwnedStage requires before it will delete the folder.
        string stage = Path.Combine(layout.DataDirectory, "Installer", "stage-" + Guid.NewGuid().ToString("N"));
        Paths.Inside(Path.Combine(layout.DataDirectory, "Installer"), stage);
        Directory.CreateDirectory(stage);
        string stagedApp = Path.Combine(stage, "application.exe");
        // committed becomes true once the manifest has been moved into place, and from then on the
        // rollback in the inner catch is skipped. setupChanged lets rollback restore the setup
        // file only when this run overwrote it.
        bool committed = false, setupChanged = false;
        string backup = layout.ApplicationPath + ".previous";
        string oldSetup = Path.Combine(stage, "previous-setup.exe");
        string oldManifest = Path.Combine(stage, "previous-manifest.json");
        try
        {
            progress?.Report(new(4, "Preparing ADL Phone Sync…"));
            // CreateNew fails if the file already exists. flushToDisk asks the OS to write its
            // buffers to storage before the file is hashed and copied.
            await using (var output = new FileStream(stagedApp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await applicationPayload.CopyToAsync(output, ct);
                await output.FlushAsync(ct);
                output.Flush(flushToDisk: true);
            }
            if (new FileInfo(stagedApp).Length == 0) throw new IOException("The application payload is missing.");
            // This hash is the reference that the installed copy must match, and it is also stored
            // in the manifest.
            string hash = await HashAsync(stagedApp, ct);
            // The tools are obtained before anything in the application directory is touched, and
            // outside the inner try. A failed download therefore needs no rollback and leaves any
            // existing install as it was.
            var usb = await _tools.EnsureAsync(layout, progress, ct);
            ct.ThrowIfCancellationRequested();
            // Checked again because downloading the tools can take minutes, and the app may have
            // been started in the meantime.
            if (_registration.IsRunning(layout)) throw new IOException("Close ADL Phone Sync before continuing the installation.");
            Directory.CreateDirectory(layout.ApplicationDirectory);
            Paths.RejectLinks(layout.ApplicationDirectory);
            // Every file this install writes, moves or deletes is checked for reparse points along
            // its whole chain of ancestors.
            foreach (string owned in new[] { layout.ApplicationPath, layout.SetupPath, layout.ManifestPath, backup, layout.ManifestPath + ".new" }) Paths.RejectLinks(owned);
            // The copies go into the stage folder for rollback to use, and they are deleted with
            // the stage.
            if (File.Exists(layout.SetupPath)) File.Copy(layout.SetupPath, oldSetup);
            if (File.Exists(layout.ManifestPath)) File.Copy(layout.ManifestPath, oldManifest);
            progress?.Report(new(83, "Installing ADL Phone Sync…"));
            // The old executable is moved aside rather than deleted. overwrite replaces any
            // ".previous" file left by an earlier run.
            if (File.Exists(layout.ApplicationPath)) File.Move(layout.ApplicationPath, backup, overwrite: true);
            try
            {
                // The application path was just moved away, so if a file appears here the copy
                // throws and rollback runs instead of overwriting it.
                File.Copy(stagedApp, layout.ApplicationPath, overwrite: false);
                if (await HashAsync(layout.ApplicationPath, ct) != hash) throw new IOException("Application verification failed.");
                // Copying is skipped when the installer already runs from SetupPath, as in a
                // repair launched from the installed copy. The comparison ignores case.
                if (!Path.GetFullPath(installerPath).Equals(Path.GetFullPath(layout.SetupPath), StringComparison.OrdinalIgnoreCase))
                {
                    setupChanged = true;
                    File.Copy(installerPath, layout.SetupPath, overwrite: true);
                }
                var firstInstalledAt = DateTimeOffset.UtcNow;
                // The original install time carries forward from the previous manifest. If that
                // manifest has no FirstInstalledAt, its InstalledAt is used instead. A fresh
                // install uses the current time.
                if (File.Exists(oldManifest))
                {
                    var previous = JsonSerializer.Deserialize<InstalledApplication>(await File.ReadAllTextAsync(oldManifest, ct));
                    if (previous is not null) firstInstalledAt = previous.FirstInstalledAt ?? previous.InstalledAt;
                }
                var installed = new InstalledApplication(_productVersion, layout.ApplicationPath, hash, usb.Path, usb.Version, usb.ArchiveSha256, DateTimeOffset.UtcNow, firstInstalledAt);
                // The JSON is written beside the manifest and then moved over it, so the manifest
                // path never holds a partly written record.
                string temporary = layout.ManifestPath + ".new";
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(installed, new JsonSerializerOptions { WriteIndented = true }), ct);
                File.Move(temporary, layout.ManifestPath, overwrite: true);
                committed = true;
                // The backup is deleted only after commit. If deleting it throws, committed is
                // already true, so the catch rethrows without rolling anything back.
                if (File.Exists(backup)) File.Delete(backup);
                var warnings = new List<string>();
                progress?.Report(new(96, "Creating shortcuts and registering the app…"));
                // Only these three exception types are turned into warnings. Any other exception
                // propagates, but the committed files stay in place.
                try { _registration.Register(layout, _productVersion, desktopShortcut); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { warnings.Add("The app is installed, but shortcut registration needs attention: " + ex.Message); }
                progress?.Report(new(100, "Installed. Connect your phone or tablet to begin."));
                return new(installed, warnings);
            }
            catch
            {
                // Rollback reverses the steps: it removes the new executable and restores the
                // backup. It restores or deletes the setup copy, but only if this run changed it.
                // It then restores or deletes the manifest and removes the temporary manifest. On
                // a first install there is no backup, so no executable is left behind.
                if (!committed)
                {
                    if (File.Exists(layout.ApplicationPath)) File.Delete(layout.ApplicationPath);
                    if (File.Exists(backup)) File.Move(backup, layout.ApplicationPath, overwrite: true);
                    if (setupChanged)
                    {
                        if (File.Exists(oldSetup)) File.Copy(oldSetup, layout.SetupPath, overwrite: true);
                        else if (File.Exists(layout.SetupPath)) File.Delete(layout.SetupPath);
                    }
                    if (File.Exists(oldManifest)) File.Copy(oldManifest, layout.ManifestPath, overwrite: true);
                    else if (File.Exists(layout.ManifestPath)) File.Delete(layout.ManifestPath);
                    if (File.Exists(layout.ManifestPath + ".new")) File.Delete(layout.ManifestPath + ".new");
                }
                throw;
            }
        }
        finally { Paths.RemoveOwnedStage(layout.DataDirectory, stage); }
    }

    /// <summary>
    /// Removes only the executable, the setup copy and the manifest, and only when the manifest
    /// names the same application path. It deletes the folder only if nothing else is left in it.
    /// </summary>
    public static void Uninstall(InstallLayout layout, IInstallRegistration registration)
    {
        ValidateLayout(layout);
        if (registration.IsRunning(layout)) throw new IOException("Close ADL Phone Sync before uninstalling it.");
        Paths.RejectLinks(layout.ApplicationDirectory);
        if (!File.Exists(layout.ManifestPath)) throw new IOException("The installed application record was not found. No files were removed.");
        var manifest = JsonSerializer.Deserialize<InstalledApplication>(File.ReadAllText(layout.ManifestPath)) ?? throw new IOException("Invalid installation record.");
        if (!Path.GetFullPath(manifest.ApplicationPath).Equals(Path.GetFullPath(layout.ApplicationPath), StringComparison.OrdinalIgnoreCase)) throw new IOException("Installation path mismatch.");
        // Unregistration runs before any deletion, so if it throws, every file stays where it was.
        registration.Unregister(layout);
        foreach (string owned in new[] { layout.ApplicationPath, layout.SetupPath, layout.ManifestPath })
        {
            Paths.Inside(layout.ApplicationDirectory, owned);
            if (File.Exists(owned)) File.Delete(owned);
        }
        // A non-recursive delete, so files this code does not own are never removed.
        if (!Directory.EnumerateFileSystemEntries(layout.ApplicationDirectory).Any()) Directory.Delete(layout.ApplicationDirectory);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. InstallAsync compares these strings exactly.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>
    /// Requires a product name that is not blank and has no invalid file-name characters. The
    /// installer name must be a bare file name ending in ".exe". Each owned path must resolve
    /// inside ApplicationDirectory.
    /// </summary>
    private static void ValidateLayout(InstallLayout layout)
    {
        if (string.IsNullOrWhiteSpace(layout.ProductName) || layout.ProductName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(layout.InstallerName) != layout.InstallerName || !layout.InstallerName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid installation file names.");
        foreach (string owned in new[] { layout.ApplicationPath, layout.SetupPath, layout.ManifestPath }) Paths.Inside(layout.ApplicationDirectory, owned);
    }
}

/// <summary>Filesystem containment and safe archive extraction helpers.</summary>
public static class Paths
{
    public static void Inside(string root, string path)
    {
        // Adding a trailing separator stops a root like C:\App from accepting C:\AppOther\x. A
        // path equal to the root itself also fails the check. The test is purely textual; links
        // are handled by RejectLinks.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("An installation path escaped its intended folder.");
    }

    /// <summary>
    /// Walks from the full path up to the drive root, stopping when GetDirectoryName returns null.
    /// Components that do not exist yet are skipped, so a path not yet created passes if its
    /// existing ancestors are not reparse points.
    /// </summary>
    public static void RejectLinks(string path)
    {
        string? parent = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(parent))
        {
            if ((Directory.Exists(parent) || File.Exists(parent)) && File.GetAttributes(parent).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("The installation folder must not contain symbolic links or junctions.");
            parent = Path.GetDirectoryName(parent);
        }
    }

    /// <summary>
    /// Three checks guard the recursive delete: the folder must sit under the Installer folder,
    /// contain no links, and be named "stage-" followed by a 32-digit GUID. name[6..] skips the six
    /// characters of "stage-".
    /// </summary>
    public static void RemoveOwnedStage(string dataRoot, string stage)
    {
        Inside(Path.Combine(dataRoot, "Installer"), stage);
        RejectLinks(stage);
        string name = Path.GetFileName(stage);
        if (!name.StartsWith("stage-", StringComparison.Ordinal) || !Guid.TryParseExact(name[6..], "N", out _)) throw new IOException("Unexpected temporary installation folder.");
        if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
    }

    /// <summary>
    /// Extracts only entries under "platform-tools/" that contain no NUL character. Before writing,
    /// it checks each entry's symlink flag and the running size total.
    /// </summary>
    public static async Task ExtractToolsAsync(string zipPath, string destination, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string name = entry.FullName.Replace('\\', '/');
            if (!name.StartsWith("platform-tools/", StringComparison.Ordinal) || name.Contains('\0')) throw new IOException("Unexpected USB tools archive layout.");
            // Unix file modes sit in the upper 16 bits of the zip external attributes. For
            // example, 0xA1FF0000 shifted right by 16 gives 0xA1FF, and masking with 0xF000 gives
            // 0xA000, the symlink type, so the entry is rejected.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new IOException("Linked archive entries are not permitted.");
            // The total uses each entry's declared uncompressed length and is capped at 512 MB.
            // checked makes an overflowing sum throw OverflowException instead of wrapping.
            total = checked(total + entry.Length);
            if (total > 512L * 1024 * 1024) throw new IOException("The USB tools archive is larger than expected.");
            string output = Path.GetFullPath(Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar)));
            Inside(destination, output);
            if (name.EndsWith('/')) Directory.CreateDirectory(output);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                await using var input = entry.Open();
                // CreateNew makes a duplicate entry name fail instead of overwriting an earlier
                // file.
                await using var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(file, ct);
            }
        }
        foreach (string required in new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" })
            if (!File.Exists(Path.Combine(destination, "platform-tools", required))) throw new IOException($"The USB tools archive is missing {required}.");
    }
}

/// <summary>Official Google platform-tools installer used by the setup wizard.</summary>
public sealed class OfficialUsbToolsInstaller : IUsbToolsInstaller
{
    public const string DownloadUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
    public const string LicenseUrl = "https://developer.android.com/tools/releases/platform-tools";

    /// <summary>
    /// If adb already exists at the layout path, it is validated and reused, and no archive hash is
    /// returned. Otherwise the tools are downloaded into a stage folder, extracted, validated, and
    /// moved to the adb folder.
    /// </summary>
    public async Task<UsbToolsResult> EnsureAsync(InstallLayout layout, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        if (File.Exists(layout.AdbPath))
        {
            string existingVersion = await ValidateAsync(layout.AdbPath, ct);
            progress?.Report(new(76, "Existing USB tools verified."));
            return new(layout.AdbPath, existingVersion, null);
        }

        Paths.RejectLinks(layout.DataDirectory);
        string stage = Path.Combine(layout.DataDirectory, "Installer", "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            string archive = Path.Combine(stage, "platform-tools.zip");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SamsungSyncSetup/0.5.0");
                using var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // A missing Content-Length counts as 0 here. The running count inside the read
                // loop still enforces the 128 MB cap.
                if ((response.Content.Headers.ContentLength ?? 0) > 128L * 1024 * 1024) throw new IOException("Unexpected USB tools download size.");
                await using (var input = await response.Content.ReadAsStreamAsync(ct))
                await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    long downloaded = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        downloaded += read;
                        if (downloaded > 128L * 1024 * 1024) throw new IOException("Unexpected USB tools download size.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        long length = response.Content.Headers.ContentLength ?? 0;
                        // Download progress maps onto 10 to 60 percent. For example, 64 MB of 128
                        // MB gives a fraction of 0.5 and reports 35. With no length known, it
                        // stays at 10.
                        double fraction = length > 0 ? (double)downloaded / length : 0;
                        progress?.Report(new((int)(10 + fraction * 50), $"Setting up USB tools · {downloaded / 1048576.0:0.#} MB downloaded"));
                    }
                }
            }

            progress?.Report(new(64, "Verifying and preparing USB tools…"));
            string extracted = Path.Combine(stage, "extracted");
            await Paths.ExtractToolsAsync(archive, extracted, ct);
            string version = await ValidateAsync(Path.Combine(extracted, "platform-tools", "adb.exe"), ct);
            // target is the folder containing adb. Only its parent is created. An existing target
            // without adb.exe is left untouched and the install stops, rather than replacing it.
            string target = Path.GetDirectoryName(layout.AdbPath)!;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Paths.RejectLinks(target);
            if (Directory.Exists(target))
                throw new IOException("An incomplete USB tools folder already exists. It has been preserved; contact support before replacing it.");
            Directory.Move(Path.Combine(extracted, "platform-tools"), target);
            progress?.Report(new(78, "USB tools installed and configured."));
            // The hash of the downloaded zip is returned so it can be recorded in the manifest.
            return new(layout.AdbPath, version, await InstallEngine.HashAsync(archive, ct));
        }
        finally { Paths.RemoveOwnedStage(layout.DataDirectory, stage); }
    }

    /// <summary>
    /// Runs "adb version" and passes only if the exit code is 0 and the output contains the banner
    /// text. The trimmed output is returned as the version string.
    /// </summary>
    private static async Task<string> ValidateAsync(string path, CancellationToken ct)
    {
        Paths.RejectLinks(path);
        using var process = new System.Diagnostics.Process { StartInfo = new(path) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        process.StartInfo.ArgumentList.Add("version");
        process.Start();
        // Both pipes start draining before the wait, so a child that fills one pipe cannot block
        // while the other is being read.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var errors = process.StandardError.ReadToEndAsync(ct);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Allows the check 15 seconds. The linked token also fires when the caller cancels.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited, which is
            // ignored here.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Caller cancellation is rethrown as cancellation. Only the 15-second deadline becomes
            // an IOException.
            if (ct.IsCancellationRequested) throw;
            throw new IOException("USB tools validation timed out. Retry installation.");
        }
        string text = await output;
        await errors;
        if (process.ExitCode != 0 || !text.Contains("Android Debug Bridge version", StringComparison.Ordinal))
            throw new IOException("The installed Android USB tools did not pass validation.");
        return text.Trim();
    }
}
