/*
 * Runs InstallEngine against a temporary layout, with fake USB tools and a registration that
 * records its calls. The tests cover a first install and an update, the install event recorded for
 * the licence, refusals, rollback after a failed step, and uninstall. The manifest is reread from
 * disk after each step, so the assertions see what a later run would find. Tests clear
 * registration.Calls before the step they check, so it shows only that step's shell registration.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DalvaRo.Licensing;
using DalvaRo.Setup;
using DalvaRo.Tests.Licensing;

namespace DalvaRo.Tests.Setup;

public sealed class InstallEngineTests : IDisposable
{
    private readonly TempLayout temp = new();
    /// <summary>
    /// One instance is shared by every install in a test, so Calls keeps growing until it is
    /// cleared.
    /// </summary>
    private readonly FakeRegistration registration = new();
    private InstallLayout Layout => temp.Layout;

    private string Installer()
    {
        string path = Path.Combine(temp.Root, "Samsung Sync Setup.exe");
        File.WriteAllBytes(path, "MZ setup"u8.ToArray());
        return path;
    }

    /// <summary>
    /// Every install asks for a desktop shortcut and passes no progress reporter. The payload
    /// stream is the application binary itself.
    /// </summary>
    private Task<InstallResult> Install(byte[] payload, string installerPath, bool licenseAccepted = true, string version = "3.0.0") =>
        new InstallEngine(new FakeUsbTools(), registration, version).InstallAsync(Layout, new MemoryStream(payload), installerPath, licenseAccepted, desktopShortcut: true, null, CancellationToken.None);

    /// <summary>
    /// Parsed anew on each call, so it always reflects the latest write.
    /// </summary>
    private JsonElement Manifest() => JsonDocument.Parse(File.ReadAllText(Layout.ManifestPath)).RootElement;

    [Fact]
    public async Task Install_copies_application_records_sha256_and_update_keeps_first_installed_at()
    {
        byte[] first = "MZ first build"u8.ToArray();
        string installer = Installer();
        var result = await Install(first, installer);

        Assert.Equal(first, File.ReadAllBytes(Layout.ApplicationPath));
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Layout.SetupPath));
        // The manifest records the application hash as lowercase hex SHA-256 of the copied bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(first)), Manifest().GetProperty("applicationSha256").GetString());
        Assert.Equal("3.0.0", Manifest().GetProperty("version").GetString());
        Assert.Empty(result.Warnings);
        Assert.Equal(["register 3.0.0 True"], registration.Calls);
        // The Installer staging folder under the data directory is left empty after a successful
        // install.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(Layout.DataDirectory, "Installer")));
        var firstInstalledAt = Manifest().GetProperty("firstInstalledAt").GetDateTimeOffset();

        // The short delay makes the update's InstalledAt strictly later than the first install
        // time.
        await Task.Delay(20);
        byte[] second = "MZ second build"u8.ToArray();
        // The update runs from the setup copy already installed, so the source and destination of
        // the installer copy are the same file.
        var update = await Install(second, Layout.SetupPath, version: "3.1.0");

        Assert.Equal(second, File.ReadAllBytes(Layout.ApplicationPath));
        Assert.Equal("3.1.0", Manifest().GetProperty("version").GetString());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(second)), update.Application.ApplicationSha256);
        Assert.Equal(firstInstalledAt, Manifest().GetProperty("firstInstalledAt").GetDateTimeOffset());
        Assert.True(update.Application.InstalledAt > firstInstalledAt);
        // No ".previous" backup is left after a successful update.
        Assert.False(File.Exists(Layout.ApplicationPath + ".previous"));
    }

    [Fact]
    public async Task Licence_records_the_installed_event_at_the_manifest_first_installed_time()
    {
        await Install("MZ app"u8.ToArray(), Installer());
        var vault = new MemoryVault();
        // Inside this namespace, Licensing alone names the test namespace, hence the doubled name.
        // A null status makes the service unreachable, so the event can only end up in the vault.
        using var client = Licensing.Licensing.Client(vault, new RefusingService(null));

        await WindowsInstallation.EnsureFirstEventAsync(client, Layout.ManifestPath, "3.0.0", default);

        var installed = Assert.Single(vault.Activation.Events!);
        Assert.Equal("installed", installed.Kind);
        // The event time is the manifest's firstInstalledAt in Unix milliseconds, not the time of
        // the call.
        Assert.Equal(Manifest().GetProperty("firstInstalledAt").GetDateTimeOffset().ToUnixTimeMilliseconds(), installed.At);
    }

    [Fact]
    public async Task Install_is_refused_without_licence_acceptance_or_over_an_unknown_folder()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install("MZ app"u8.ToArray(), Installer(), licenseAccepted: false));
        // The refusal happens before any folder is created.
        Assert.False(Directory.Exists(Layout.ApplicationDirectory));

        Directory.CreateDirectory(Layout.ApplicationDirectory);
        string foreign = Path.Combine(Layout.ApplicationDirectory, "DalvaRo.exe");
        File.WriteAllText(foreign, "someone else's program");
        // A DalvaRo.exe with no manifest counts as an unknown installation. The file, the folder
        // contents and registration are all left untouched.
        var error = await Assert.ThrowsAsync<IOException>(() => Install("MZ app"u8.ToArray(), Installer()));
        Assert.Contains("unknown installation", error.Message);
        Assert.Equal("someone else's program", File.ReadAllText(foreign));
        Assert.Single(Directory.EnumerateFileSystemEntries(Layout.ApplicationDirectory));
        Assert.Empty(registration.Calls);
    }

    [Fact]
    public async Task Failure_after_the_copy_puts_the_previous_application_back()
    {
        byte[] first = "MZ first build"u8.ToArray();
        await Install(first, Installer());
        string manifest = File.ReadAllText(Layout.ManifestPath);
        // Clearing here leaves only the calls of the failing update to check.
        registration.Calls.Clear();

        // The new application is copied, then copying the installer fails.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Install("MZ broken build"u8.ToArray(), Path.Combine(temp.Root, "missing.exe"), version: "3.1.0"));

        // After the failure, the earlier binary and the exact manifest text are back, and the
        // setup copy is kept.
        Assert.Equal(first, File.ReadAllBytes(Layout.ApplicationPath));
        Assert.Equal(manifest, File.ReadAllText(Layout.ManifestPath));
        Assert.True(File.Exists(Layout.SetupPath));
        // Neither the ".previous" backup nor the ".new" manifest survives the rollback.
        Assert.False(File.Exists(Layout.ApplicationPath + ".previous"));
        Assert.False(File.Exists(Layout.ManifestPath + ".new"));
        // Registration is not reached when a file step fails.
        Assert.Empty(registration.Calls);
    }

    [Fact]
    public async Task Uninstall_removes_only_the_files_the_manifest_owns()
    {
        await Install("MZ app"u8.ToArray(), Installer());
        string userFile = Path.Combine(Layout.ApplicationDirectory, "notes.txt");
        File.WriteAllText(userFile, "keep");
        registration.Calls.Clear();

        InstallEngine.Uninstall(Layout, registration);

        Assert.Equal(["unregister"], registration.Calls);
        // Only the user's notes.txt remains; everything the install placed in the folder is gone.
        Assert.Equal([userFile], Directory.GetFileSystemEntries(Layout.ApplicationDirectory));

        File.Delete(userFile);
        // With the install already removed, a second Uninstall throws IOException and keeps the
        // emptied folder.
        Assert.Throws<IOException>(() => InstallEngine.Uninstall(Layout, registration));
        Assert.True(Directory.Exists(Layout.ApplicationDirectory));
    }

    public void Dispose() => temp.Dispose();
}
