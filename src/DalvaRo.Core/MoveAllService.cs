/*
 * Moves every photo and video off a phone onto this PC. It copies through ArchiveEngine, then
 * deletes from the phone only after every entry is verified, the scan was complete and any saved
 * sources are rechecked. A final rescan decides whether the phone counts as cleared. Resuming
 * first restores a saved session, and files confirmed there are carried forward rather than copied
 * again. Progress is reported in percent bands: archive 5–77, revalidation 77–82, cleanup up to
 * 97, final check 98.
 */
using System.Linq;
namespace DalvaRo.Core;
public sealed class MoveAllService
{
    ArchiveEngine engine;
    /// <summary>
    /// Created as (1,1), so each service instance allows one run at a time; RunAsync waits zero
    /// time, so a second caller fails at once instead of queueing.
    /// </summary>
    readonly SemaphoreSlim gate;
    public MoveAllService(ArchiveEngine engine) { this.engine = engine; gate = new(1, 1); }

    public Task<MoveResult> MoveAsync(IPhoneStorage phone, string destination, IProgress<MoveProgress>? progress, CancellationToken ct) => RunAsync(phone, destination, progress, ct, null);

    public Task<MoveResult> ResumeAsync(IPhoneStorage phone, ArchiveSession previous, string destination, IProgress<MoveProgress>? progress, CancellationToken ct)
    {
        if (previous.Intent != ArchiveIntent.MoveAll) throw new InvalidOperationException("This saved transfer did not request a move.");
        // Resume is refused unless both serial and transport match the saved session's device.
        if (phone.Device.Serial != previous.Device.Serial || phone.Device.Transport != previous.Device.Transport) throw new InvalidOperationException("Reconnect the same Samsung device to continue this transfer.");
        return RunAsync(phone, destination, progress, ct, previous);
    }

    async Task<MoveResult> RunAsync(IPhoneStorage phone, string destination, IProgress<MoveProgress>? progress, CancellationToken ct, ArchiveSession? previous)
    {
        if (!phone.Device.AllowsCleanup) throw new NotSupportedException("This platform supports copy-only import. Use Copy all media to PC.");
        // Both checks run before the try, so the finally releases only a gate that was actually
        // taken.
        if (!await gate.WaitAsync(0, ct)) throw new InvalidOperationException("A move is already running.");
        ArchiveSession? session = previous; IReadOnlyList<string> warnings = [];
        bool resuming = previous is not null; int reused = 0;
        try
        {
            if (previous is not null)
            {
                reused = previous.Entries.Count(ArchiveCheckpoint.HasVerifiedCopy);
                progress?.Report(Progress(MovePhase.Restore, "Restoring saved copies on this PC…"));
                // Restore can return fewer confirmed copies than the saved session listed, so the
                // count is taken again on the next line.
                session = await ArchiveCheckpoint.RestoreAsync(previous, destination, new InlineProgress<int>(count => progress?.Report(Progress(MovePhase.Restore, $"Checking saved local copies · {count:N0} confirmed"))), ct);
                reused = session.Entries.Count(ArchiveCheckpoint.HasVerifiedCopy);
            }
            progress?.Report(Progress(MovePhase.Discover, resuming ? $"{reused:N0} saved copies restored. Checking the phone for unfinished work…" : "Finding every accessible photo and video…"));
            ScanResult inventory = await PhoneScanRecovery.ScanAsync(phone, attempt => progress?.Report(Progress(MovePhase.Discover, $"Recovering USB connection · scan retry {attempt} of 2. Saved copies are carried forward…")), ct);
            warnings = inventory.Warnings;
            IReadOnlyList<MediaFile> files = inventory.Files;
            // With nothing on the phone and no saved entries, a complete scan means there is
            // nothing to move; an incomplete one is reported as ScanIncomplete.
            if (files.Count == 0 && session?.Entries.Count is not > 0) return new MoveResult(inventory.IsComplete ? MoveOutcome.AlreadySpaceEfficient : MoveOutcome.ScanIncomplete, null, inventory, warnings);
            // After an incomplete scan, files are only copied and never marked for removal.
            var copySources = files.Select(f => new TransferChoice(f, inventory.IsComplete ? MediaAction.MoveAfterCopy : MediaAction.Copy)).ToList();
            var fresh = files.ToDictionary(f => f.RemotePath, StringComparer.Ordinal);
            // Saved entries count as reusable only if the same path is still on the phone and
            // SameFile matches the live file; paths compare ordinally.
            var reusable = session?.Entries.Where(e => ArchiveCheckpoint.HasVerifiedCopy(e) && fresh.TryGetValue(e.File.RemotePath, out var live) && ArchiveCheckpoint.SameFile(e.File, live)).Select(e => e.File.RemotePath).ToHashSet(StringComparer.Ordinal) ?? [];
            // Entries already removed and absent from the phone are carried as done.
            var carriedRemoved = session?.Entries.Where(e => e.State == EntryState.Removed && !fresh.ContainsKey(e.File.RemotePath)).ToList() ?? [];
            reused = reusable.Count + carriedRemoved.Count;
            // Maps copy progress into the 5–77 band: Completed 3, current file half done, Total 10
            // gives 5 + 72 × 3.5 / 10 = 30.2.
            var copyProgress = new InlineProgress<SyncProgress>(p => progress?.Report(new(MovePhase.Archive, 5 + 72.0 * (p.Completed + (p.Activity?.Fraction ?? 0.0)) / p.Total, p.Message, p.Total, p.VerifiedFiles, carriedRemoved.Count, p.VerifiedBytes, carriedRemoved.Sum(e => e.File.Size), p.Activity, p.FailedFiles, p.Completed, reused, resuming)));
            session = resuming ? await engine.ResumeArchiveAsync(phone, copySources, session!, copyProgress, ct)
                               : await engine.ArchiveAsync(phone, copySources, destination, copyProgress, ct, ArchiveIntent.MoveAll);
            if (ct.IsCancellationRequested) return new MoveResult(MoveOutcome.Canceled, session, warnings: warnings);
            // The checks run in this order so cleanup is reached only when nothing was canceled,
            // every entry is Verified or Removed, and the scan was complete.
            if (session.Entries.Any(e => e.State is not (EntryState.Verified or EntryState.Removed))) return new MoveResult(MoveOutcome.ArchiveIncomplete, session, warnings: warnings);
            if (!inventory.IsComplete) return new MoveResult(MoveOutcome.ScanIncomplete, session, inventory, warnings);
            int total = session.Entries.Count; long bytes = session.Entries.Sum(e => e.File.Size); int alreadyRemoved = session.Entries.Count(e => e.State == EntryState.Removed);
            // Reused copies were made in an earlier run, so their phone sources are checked again
            // before deletion; a failed check stops with ArchiveIncomplete.
            if (reusable.Count > 0 && !await engine.RevalidateSavedSourcesAsync(phone, session, reusable, new InlineProgress<SyncProgress>(p => progress?.Report(new(MovePhase.Validate, 77 + 5 * (p.Completed + (p.Activity?.Fraction ?? 0.0)) / p.Total, p.Message, total, total, alreadyRemoved, bytes, carriedRemoved.Sum(e => e.File.Size), p.Activity, 0, p.Completed, reused, true))), ct)) return new MoveResult(MoveOutcome.ArchiveIncomplete, session, null, warnings);
            int cleanupStart = reusable.Count > 0 ? 82 : 77;
            // The cleanup band starts after any revalidation band and already counts prior
            // removals: start 77, total 20, 5 removed gives 77 + 20 × 5 / 20 = 82.
            progress?.Report(new(MovePhase.Clean, cleanupStart + (97.0 - cleanupStart) * alreadyRemoved / total, "Copies complete. Rechecking each archive and phone file before removal…", total, total, alreadyRemoved, bytes, session.Entries.Where(e => e.State == EntryState.Removed).Sum(e => e.File.Size), null, 0, 0, reused, resuming));
            // CleanupAsync receives a confirmation text built from the candidate count, for
            // example "REMOVE 12".
            if (session.CleanupCandidates.Any()) await engine.CleanupAsync(phone, session, $"REMOVE {session.CleanupCandidates.Count()}", new InlineProgress<SyncProgress>(p => progress?.Report(new(MovePhase.Clean, cleanupStart + (97.0 - cleanupStart) * (alreadyRemoved + p.Completed + (p.Activity?.Fraction ?? 0.0)) / total, p.Message, total, total, session.Entries.Where(e => e.State == EntryState.Removed).Count(), bytes, session.Entries.Where(e => e.State == EntryState.Removed).Sum(e => e.File.Size), p.Activity, 0, alreadyRemoved + p.Completed, reused, resuming))), ct);
            if (ct.IsCancellationRequested) return new MoveResult(MoveOutcome.Canceled, session, warnings: warnings);
            progress?.Report(new(MovePhase.Clean, 98, "Checking what remains on your device…", total, total, session.Entries.Where(e => e.State == EntryState.Removed).Count(), bytes, session.Entries.Where(e => e.State == EntryState.Removed).Sum(e => e.File.Size), null, 0, 0, reused, resuming));
            // Cancellation is rethrown to the outer handler; any other failure of the final scan
            // becomes a warning and leaves finalScan null.
            ScanResult? finalScan = null; try { finalScan = await phone.ScanAsync(ct); } catch (OperationCanceledException) { throw; } catch (Exception e) { warnings = warnings.Append("Final device inventory could not be checked: " + e.Message).ToList(); }
            // PhoneCleared needs every entry Removed and a complete final scan with no files; a
            // null scan therefore yields PartialCleanup.
            return new MoveResult(session.Entries.All(e => e.State == EntryState.Removed) && finalScan is { Files.Count: 0, IsComplete: true } ? MoveOutcome.PhoneCleared : MoveOutcome.PartialCleanup, session, finalScan, warnings);
        }
        catch (OperationCanceledException) { return new MoveResult(MoveOutcome.Canceled, session, warnings: warnings); }
        finally { gate.Release(); }
        // Reads session, reused and resuming when called, so reports reflect their current values;
        // with no session or no entries the percent is 0.
        MoveProgress Progress(MovePhase phase, string message) => new(phase, session?.Entries.Count > 0 ? 5 + 72.0 * session.Entries.Count(ArchiveCheckpoint.HasVerifiedCopy) / session.Entries.Count : 0, message, session?.Entries.Count ?? 0, session?.Entries.Count(ArchiveCheckpoint.HasVerifiedCopy) ?? 0, session?.Entries.Count(e => e.State == EntryState.Removed) ?? 0, session?.Entries.Where(ArchiveCheckpoint.HasVerifiedCopy).Sum(e => e.File.Size) ?? 0, session?.Entries.Where(e => e.State == EntryState.Removed).Sum(e => e.File.Size) ?? 0, null, 0, 0, reused, resuming);
    }
}

/// <summary>
/// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts
/// to a captured synchronization context.
/// </summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
