/*
 * Tests MoveAllService and ArchiveRetryService on the CoreTest fixture. A move scans, archives
 * with Remove, cleans up and rescans; an incomplete scan, a stop or a lost connection must keep
 * phone originals. Resume takes a saved session from HistoryAsync and reuses verified copies that
 * still exist, and retry rescans and copies only what failed.
 */
using DalvaRo.Core;
using DalvaRo.Tests.Fakes;

namespace DalvaRo.Tests.Core;

public sealed class MoveAllTests : CoreTest
{
    [Fact]
    public async Task Move_all_copies_verifies_removes_and_the_final_scan_reports_success()
    {
        Phone.Put(Camera + "a.jpg", "A");
        Phone.Put("/Phone/Pictures/Screenshots/s.png", "S");
        Phone.Put("/Phone/Download/readme.txt", "not media");

        var result = await new MoveAllService(Engine).MoveAsync(Storage, Root, null, None);

        Assert.Equal(MoveOutcome.Success, result.Outcome);
        Assert.Equal(ArchiveIntent.MoveAll, result.Session!.Intent);
        Assert.Equal(2, result.Session.Entries.Count);
        Assert.All(result.Session.Entries, e => Assert.Equal(EntryState.Removed, e.State));
        Assert.Equal(["A", "S"], result.Session.Entries.Select(e => File.ReadAllText(e.LocalPath!)).Order());
        // Only the app-private file and the non-media text file remain on the phone.
        Assert.Equal([Private, "/Phone/Download/readme.txt"], Phone.Paths.Order());
        // The final rescan is complete and finds no media left.
        Assert.True(result.Remaining is { IsComplete: true, Files.Count: 0 });
    }

    [Fact]
    public async Task Move_all_reports_an_empty_phone_and_removes_nothing_after_an_incomplete_scan()
    {
        var service = new MoveAllService(Engine);
        var empty = await service.MoveAsync(Storage, Root, null, None);
        // A phone with no media gives Empty and no session at all.
        Assert.Equal(MoveOutcome.Empty, empty.Outcome);
        Assert.Null(empty.Session);

        Phone.Put(Camera + "a.jpg", "A");
        Phone.Put("/Phone/Pictures/b.jpg", "B");
        // One unreadable folder makes the scan incomplete, so the move must not remove anything.
        Phone.Unreadable.Add("/Phone/Pictures");
        var result = await service.MoveAsync(Storage, Root, null, None);

        Assert.Equal(MoveOutcome.RescanRequired, result.Outcome);
        Assert.False(result.Remaining!.IsComplete);
        Assert.Contains(result.Warnings, w => w.StartsWith("Could not read /Phone/Pictures"));
        var entry = Assert.Single(result.Session!.Entries);
        // The readable photo is still copied, but its action becomes Copy, so it never becomes a
        // cleanup candidate.
        Assert.Equal((EntryState.Verified, MediaAction.Copy), (entry.State, entry.Action));
        Assert.True(Phone.Has(Camera + "a.jpg"));
        Assert.Empty(result.Session.CleanupCandidates);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Continue_after_stop_carries_verified_copies_forward_and_finishes_the_move(bool localCopyLost, bool trailingSeparator)
    {
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" }) Phone.Put(Camera + name, name);
        var service = new MoveAllService(Engine);
        using var stop = new CancellationTokenSource();
        var stopped = await service.MoveAsync(Storage, Root, new InlineProgress<MoveProgress>(p =>
        {
            // Stops the move as soon as the first file is verified, before any removal.
            if (p.Phase == MovePhase.Archive && p.Verified == 1) stop.Cancel();
        }), stop.Token);
        Assert.Equal(MoveOutcome.Cancelled, stopped.Outcome);
        Assert.Contains(stopped.Warnings, w => w.Contains("USB file transfer (MTP)"));
        // Three photos plus the app-private file: the stop removed nothing.
        Assert.Equal(4, Phone.Paths.Count);

        var saved = Assert.Single(await ArchiveEngine.HistoryAsync(Root));
        var copied = Assert.Single(saved.Entries, e => e.State == EntryState.Verified);
        if (localCopyLost) File.Delete(copied.LocalPath!);
        var reports = new List<MoveProgress>();
        // A root with a trailing separator must still be taken as the same archive root.
        var result = await service.ResumeAsync(Storage, saved, trailingSeparator ? Root + Path.DirectorySeparatorChar : Root, new InlineProgress<MoveProgress>(reports.Add), None);

        Assert.Equal(MoveOutcome.Success, result.Outcome);
        Assert.Equal(saved.Id, result.Session!.Id);
        Assert.All(result.Session.Entries, e => Assert.Equal(EntryState.Removed, e.State));
        Assert.Equal([Private], Phone.Paths);
        // Reused counts verified copies carried forward; a deleted local copy gives 0, so that
        // file is copied again.
        Assert.Equal(localCopyLost ? 0 : 1, reports.Where(p => p.Phase == MovePhase.Archive).Max(p => p.Reused));
        // Progress phases only move forward and never return to an earlier phase.
        Assert.Equal(reports.Select(p => p.Phase).Order(), reports.Select(p => p.Phase));
        Assert.Equal("a.jpg", File.ReadAllText(Entry(result.Session, Camera + "a.jpg").LocalPath!));
    }

    [Fact]
    public async Task Retry_copies_what_failed_after_a_lost_connection_and_reports_files_gone_from_the_phone()
    {
        var names = new[] { "a.jpg", "b.jpg", "c.jpg" };
        // Each photo gets a different time, i minutes earlier, which fixes the order the entries
        // are expected in.
        for (var i = 0; i < names.Length; i++) Phone.Put(Camera + names[i], names[i], InMemoryMtpConnection.Taken.AddMinutes(-i));
        // The fake connection drops at b.jpg: a.jpg is verified, b.jpg fails and c.jpg is never
        // tried.
        Phone.Unplugged = Camera + "b.jpg";
        var session = await ArchiveAll(MediaAction.Copy);
        Assert.Equal("Connection lost; unlock phone to retry", session.Status);
        Assert.Equal([EntryState.Verified, EntryState.Failed, EntryState.Pending], session.Entries.Select(e => e.State));

        Phone.Unplugged = null;
        // Removing c.jpg before the retry makes the fresh scan miss it.
        Phone.Remove(Camera + "c.jpg");
        var result = await new ArchiveRetryService(Engine).RetryAsync(Storage, session, Root, null, None);

        Assert.Equal(MoveOutcome.Incomplete, result.Outcome);
        Assert.Equal("Retry incomplete; originals kept", result.Session!.Status);
        var retried = Entry(result.Session, Camera + "b.jpg");
        Assert.Equal(EntryState.Verified, retried.State);
        Assert.Equal("b.jpg", File.ReadAllText(retried.LocalPath!));
        Assert.Contains("Not found in the fresh scan", Entry(result.Session, Camera + "c.jpg").Error);
        // Retry only copies, so both remaining originals stay on the phone.
        Assert.True(Phone.Has(Camera + "a.jpg") && Phone.Has(Camera + "b.jpg"));
        // A session whose only entry is already verified is refused with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ArchiveRetryService(Engine).RetryAsync(
            Storage, new ArchiveSession { Device = Phone.Device, Entries = [retried] }, Root, null, None));
    }
}
