/*
 * Tests ArchiveEngine over the shared CoreTest fixture: ArchiveAsync copies scanned files to the
 * archive root and verifies each copy, CleanupAsync removes phone originals only after an exact
 * phrase and fresh checks, and HistoryAsync reads saved session manifests back. Sessions are saved
 * as they change, so history shows the state after cleanup.
 */
using System.Security.Cryptography;
using DalvaRo.Core;

namespace DalvaRo.Tests.Core;

public sealed class ArchiveEngineTests : CoreTest
{
    [Fact]
    public async Task Archive_copies_chosen_files_verified_at_their_destination_keeps_originals_and_fails_a_file_changed_after_scan()
    {
        Phone.Put(Camera + "20240517_103000.jpg", "sunset");
        Phone.Put(Camera + "20240518_090000.mp4", "clip");
        Phone.Put("/Phone/Download/notes.txt", "not media");
        var scan = await Storage.ScanAsync(None);
        Assert.True(scan.IsComplete);
        Assert.Equal(2, scan.Files.Count);
        // Editing the video after the scan must make its copy fail while the photo still succeeds.
        Phone.Put(Camera + "20240518_090000.mp4", "clip, edited");

        var session = await Engine.ArchiveAsync(Storage, scan.Files.Select(f => new TransferChoice(f, MediaAction.Copy)), Root, null, None);

        var photo = Entry(session, Camera + "20240517_103000.jpg");
        Assert.Equal(EntryState.Verified, photo.State);
        // The copy lands where ArchivePaths.Destination places it for this device and file.
        Assert.Equal(ArchivePaths.Destination(Root, Phone.Device, photo.File), photo.LocalPath);
        Assert.Equal("sunset", File.ReadAllText(photo.LocalPath!));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("sunset"u8)), photo.Sha256);
        var video = Entry(session, Camera + "20240518_090000.mp4");
        Assert.Equal(EntryState.Failed, video.State);
        Assert.Contains("changed after the scan", video.Error);
        Assert.Null(video.LocalPath);
        Assert.Equal("Completed with errors", session.Status);
        // Three files put by the test plus the fixture's app-private file: copying removed
        // nothing.
        Assert.Equal(4, Phone.Paths.Count);
        // Copy actions produce no cleanup candidates.
        Assert.Empty(session.CleanupCandidates);

        var saved = Assert.Single(await ArchiveEngine.HistoryAsync(Root));
        Assert.Equal(session.ManifestPath, saved.ManifestPath);
        // The saved session holds the same files, states, paths and hashes as the one in memory.
        Assert.Equal(session.Entries.Select(e => (e.File, e.State, e.LocalPath, e.Sha256)), saved.Entries.Select(e => (e.File, e.State, e.LocalPath, e.Sha256)));
    }

    [Fact]
    public async Task Cleanup_needs_the_exact_phrase_and_removes_only_files_whose_copy_and_phone_original_are_unchanged()
    {
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" }) Phone.Put(Camera + name, name);
        var session = await ArchiveAll(MediaAction.Remove);
        Assert.Equal(3, session.CleanupCandidates.Count());

        // The phrase must be exact: wrong count, lowercase, a trailing space and empty text are
        // all refused.
        foreach (var wrong in new[] { "REMOVE 2", "remove 3", "REMOVE 3 ", "" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.CleanupAsync(Storage, session, wrong, null, None));
        Assert.Equal(4, Phone.Paths.Count);

        // Changing the archive copy must stop b.jpg's original from being removed.
        File.WriteAllText(Entry(session, Camera + "b.jpg").LocalPath!, "B.JPG");
        // Changing the phone original must stop c.jpg from being removed.
        Phone.Put(Camera + "c.jpg", "C.JPG");
        // The phrase counts all three candidates even though two of them will fail.
        await Engine.CleanupAsync(Storage, session, "REMOVE 3", null, None);

        Assert.Equal(EntryState.Removed, Entry(session, Camera + "a.jpg").State);
        Assert.False(Phone.Has(Camera + "a.jpg"));
        Assert.True(File.Exists(Entry(session, Camera + "a.jpg").LocalPath));
        Assert.Contains("archive copy has changed", Entry(session, Camera + "b.jpg").Error);
        Assert.Contains("device file has changed", Entry(session, Camera + "c.jpg").Error);
        Assert.All(new[] { "b.jpg", "c.jpg" }, name =>
        {
            Assert.Equal(EntryState.Failed, Entry(session, Camera + name).State);
            Assert.True(Phone.Has(Camera + name));
        });
        Assert.Equal("Cleanup completed with errors", session.Status);
        // History shows the state after cleanup, so the session is saved again once cleanup ends.
        Assert.Equal(EntryState.Removed, Entry(Assert.Single(await ArchiveEngine.HistoryAsync(Root)), Camera + "a.jpg").State);
    }

    [Fact]
    public async Task History_lists_saved_sessions_newest_first_and_skips_a_damaged_manifest()
    {
        foreach (var id in new[] { "20240102-080000-b", "20240301-120000-c", "20231231-235959-a" })
            await ArchiveEngine.SaveAsync(new ArchiveSession { Id = id, Device = Phone.Device, ArchiveRoot = Root, Intent = ArchiveIntent.MoveAll, Status = "Archive verified" });
        // A damaged manifest in the manifests folder must be skipped, not break the listing.
        File.WriteAllText(Path.Combine(Root, ".zalderen-sync", "manifests", "20250101-000000-x.json"), "{ damaged");

        var history = await ArchiveEngine.HistoryAsync(Root);

        // Expected order is newest first by the time at the start of each id; the damaged entry,
        // which would be newest, is absent.
        Assert.Equal(["20240301-120000-c", "20240102-080000-b", "20231231-235959-a"], history.Select(s => s.Id));
        Assert.Equal(Phone.Device, history[0].Device);
        Assert.Equal(ArchiveIntent.MoveAll, history[0].Intent);
    }
}
