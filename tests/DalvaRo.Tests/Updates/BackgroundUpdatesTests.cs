/*
 * Runs BackgroundUpdates against an UpdateServer route table and a test signing key, following
 * Status and the Changed event through the checking, downloading and verifying stages. The
 * profile, with its Updates folder, is a temporary directory deleted on dispose. Each test checks
 * which URLs were requested and that no unverified download stays in the Updates folder.
 */
using DalvaRo.Updates;

namespace DalvaRo.Tests.Updates;

public sealed class BackgroundUpdatesTests : IDisposable
{
    /// <summary>
    /// The running version: a feed at 3.0.0 counts as current, and 3.1.0 counts as newer.
    /// </summary>
    private static readonly Version Current = new(3, 0, 0);
    private static readonly UpdateProduct Product = UpdateProduct.Desktop;
    private readonly ReleaseSigner signer = new();
    private readonly byte[] installer = ReleaseSigner.Installer();
    private readonly string profile = Directory.CreateTempSubdirectory("dalvaro-profile-").FullName;
    private string UpdatesFolder => Path.Combine(profile, "Updates");

    /// <summary>
    /// Trusts only this test signer's public key. Each call gets its own HttpClient over the given
    /// server.
    /// </summary>
    private BackgroundUpdates Updates(UpdateServer server) =>
        new(profile, Product, Current, new UpdateSigning(signer.PublicKey, "CymeDex"), new HttpClient(server));

    [Fact]
    public async Task Missing_feed_or_same_version_reports_current()
    {
        // An empty route table answers 404 for the feed, and the check still ends in "current".
        using var missing = Updates(new UpdateServer(new()));
        await missing.CheckAsync(CancellationToken.None);
        Assert.Equal("current", missing.Status.Stage);

        var server = new UpdateServer(new() { [Product.Feed] = UpdateServer.Text(signer.Envelope(ReleaseSigner.Release(installer, Product, "3.0.0"))) });
        using var same = Updates(server);
        await same.CheckAsync(CancellationToken.None);
        Assert.Equal(("current", "Samsung Sync is up to date."), (same.Status.Stage, same.Status.Detail));
        // Only the feed is fetched, and the Updates folder is never created when nothing is newer.
        Assert.Equal([Product.Feed], server.Requests);
        Assert.False(Directory.Exists(UpdatesFolder));
    }

    [Fact]
    public async Task Signed_feed_downloads_installer_then_the_Windows_publisher_check_stops_it()
    {
        var release = ReleaseSigner.Release(installer, Product);
        var server = new UpdateServer(new() { [Product.Feed] = UpdateServer.Text(signer.Envelope(release)), [Product.AssetUrl("3.1.0")] = installer });
        using var updates = Updates(server);
        var stages = new List<string>();
        // Collects each stage in the order it is reported.
        updates.Changed += status => stages.Add(status.Stage);

        // The outcome of the publisher check depends on the platform: on Windows CheckAsync
        // reports "error", elsewhere the exception escapes CheckAsync.
        if (OperatingSystem.IsWindows())
        {
            await updates.CheckAsync(CancellationToken.None); // an unsigned test file fails WinVerifyTrust
            Assert.Equal("error", updates.Status.Stage);
        }
        else
        {
            // Downloaded and checked against the signed size and hashes, then WindowsPublisher.Verify refuses to run off Windows.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => updates.CheckAsync(CancellationToken.None));
            Assert.Equal(["checking", "downloading", "verifying"], stages);
        }
        // On both platforms the feed is fetched first and the installer asset second.
        Assert.Equal([Product.Feed, Product.AssetUrl("3.1.0")], server.Requests);
        Assert.Equal("3.1.0", updates.Available.Version);
        // The release stays known as Available, but no file is marked ready to install.
        Assert.Null(updates.ReadyFile);
        Assert.Empty(Directory.EnumerateFileSystemEntries(UpdatesFolder)); // the unverified download is not kept
    }

    [Fact]
    public async Task Tampered_download_or_feed_reports_an_error()
    {
        byte[] other = ReleaseSigner.Installer();
        // Installer() is seeded, so these are the same bytes as installer. Flipping one bit keeps
        // the size and the MZ header, so only the hashes differ.
        other[^1] ^= 1;
        var server = new UpdateServer(new() { [Product.Feed] = UpdateServer.Text(signer.Envelope(ReleaseSigner.Release(installer, Product))), [Product.AssetUrl("3.1.0")] = other });
        using var updates = Updates(server);
        await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(("error", "Update checksum mismatch."), (updates.Status.Stage, updates.Status.Detail));
        Assert.Empty(Directory.EnumerateFileSystemEntries(UpdatesFolder));

        using var forged = new ReleaseSigner();
        using var untrusted = Updates(new UpdateServer(new() { [Product.Feed] = UpdateServer.Text(forged.Envelope(ReleaseSigner.Release(installer, Product))) }));
        await untrusted.CheckAsync(CancellationToken.None);
        Assert.Equal(("error", "Update metadata signature is not valid."), (untrusted.Status.Stage, untrusted.Status.Detail));
        // A feed signed by another key leaves no Available release.
        Assert.Null(untrusted.Available);
    }

    public void Dispose()
    {
        signer.Dispose();
        // Removes the temporary profile with everything downloaded into it.
        Directory.Delete(profile, recursive: true);
    }
}
