/*
 * Retries the pending or failed copies of an earlier archive session on the same device. The phone
 * is rescanned first. Files still present at the same remote path are copied again through
 * ArchiveEngine with originals kept, and files missing from the scan are added to the session as
 * failed entries. The session status is then set and the session saved. The result is reported as
 * stopped, completed or completed with failures.
 */
namespace DalvaRo.Core;

/// <summary>
/// Carries the session and the pending ledger path so the caller can direct recovery; the message
/// includes that path.
/// </summary>
public sealed class ArchivePersistenceException(ArchiveSession session, string pendingPath, Exception cause)
    : IOException($"The archive was written but its recovery ledger could not be updated after replacement. Recover from {pendingPath}.", cause)
{
    public ArchiveSession Session { get; } = session;
    public string PendingPath { get; } = pendingPath;
}

public sealed class ArchiveRetryService(ArchiveEngine engine)
{
    public async Task<MoveResult> RetryAsync(
        IPhoneStorage phone,
        ArchiveSession previous,
        string destination,
        IProgress<MoveProgress>? progress,
        CancellationToken ct)
    {
        // Serial and transport must both match the earlier device, otherwise nothing is scanned or
        // copied.
        if (phone.Device.Serial != previous.Device.Serial || phone.Device.Transport != previous.Device.Transport)
            throw new InvalidOperationException("Reconnect the Samsung device from this transfer before retrying.");
        var requested = previous.Entries.Where(e => e.State is EntryState.Pending or EntryState.Failed)
                                        .Select(e => e.File).ToList();
        if (requested.Count == 0) throw new InvalidOperationException("There are no failed or unattempted copies to retry.");

        progress?.Report(new MoveProgress(MovePhase.Discover, 0, "Rescanning the phone before retrying copies…",
                                          requested.Count, 0, 0, 0, 0, null, 0, 0, 0, false));
        var inventory = await PhoneScanRecovery.ScanAsync(phone, attempt => progress?.Report(new MoveProgress(
            MovePhase.Discover, 0, $"Recovering USB connection · scan retry {attempt} of 2…",
            requested.Count, 0, 0, 0, 0, null, 0, 0, 0, false)), ct);
        // ToDictionary throws if the scan lists two files with the same remote path.
        var available = inventory.Files.ToDictionary(f => f.RemotePath, StringComparer.Ordinal);
        // Each retry uses the freshly scanned file record, matched on the exact remote path, and
        // always uses CopyAndKeep.
        var choices = requested.Where(f => available.ContainsKey(f.RemotePath))
            .Select(f => new TransferChoice(available[f.RemotePath], MediaAction.CopyAndKeep)).ToList();
        // When none of the requested files is found, an empty session replaces the engine call, so
        // every requested file becomes a failed entry below.
        var session = choices.Count == 0
            ? new ArchiveSession { Device = phone.Device, ArchiveRoot = Path.GetFullPath(destination) }
            : await engine.ArchiveAsync(phone, choices, destination, new InlineProgress<SyncProgress>(p =>
                progress?.Report(new MoveProgress(MovePhase.Archive, 5 + 95d * (p.Completed + (p.Activity?.Fraction ?? 0)) / choices.Count,
                                                  p.Message, requested.Count, p.VerifiedFiles, 0,
                                                  p.VerifiedBytes, 0, p.Activity, p.FailedFiles, p.Completed, 0, false))),
                ct, ArchiveIntent.ArchiveOnly);

        foreach (var file in requested.Where(f => !available.ContainsKey(f.RemotePath)))
            session.Entries.Add(new ArchiveEntry
            {
                File = file, Action = MediaAction.CopyAndKeep, State = EntryState.Failed,
                Error = "Not found in the fresh scan. The file may have moved or become unavailable. Unlock the phone and rescan."
            });
        // Entries added for missing files count too, so any file not found in the rescan makes the
        // retry incomplete.
        bool complete = session.Entries.All(e => e.State == EntryState.Verified);
        // Preserve the upload's more precise recovery guidance instead of overwriting
        // it with a generic retry summary after a device disconnect.
        if (!session.Status.StartsWith("Connection lost", StringComparison.Ordinal))
            session.Status = complete ? "Retry copies verified; originals kept" : "Retry incomplete; originals kept";
        await ArchiveEngine.SaveAsync(session);
        // Cancellation is checked before completion, so a cancelled retry reports Stopped even if
        // every entry is verified.
        return new MoveResult(ct.IsCancellationRequested ? MoveOutcome.Stopped :
                              complete ? MoveOutcome.Completed : MoveOutcome.CompletedWithFailures, session, inventory,
                              inventory.Warnings);
    }
}
