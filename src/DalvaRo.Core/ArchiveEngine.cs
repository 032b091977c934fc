/*
 * Copies chosen phone files into a local archive, checks each copy by SHA-256 against the phone's
 * fingerprint, and later removes verified originals from the phone only after rechecking both
 * sides. ArchiveAsync and ResumeArchiveAsync both lead into ArchiveCoreAsync, which takes pending
 * entries one at a time through CopyOneAsync. CleanupAsync and RevalidateSavedSourcesAsync work on
 * the entries of a saved session. These three operations take the same one-permit gate without
 * waiting, so a second call made while one runs fails at once. Each state change is written
 * through SaveAsync to a per-session JSON manifest under the archive root, and HistoryAsync reads
 * those manifests back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

public sealed class ArchiveEngine
{
  /// <summary>
  /// One permit per engine instance. Callers use WaitAsync(0, ...), so a busy gate returns false at
  /// once and the call throws instead of queuing; a token that is already canceled throws before
  /// that check.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1);
  /// <summary>
  /// Shared by SaveAsync and HistoryAsync, so enum values such as entry states are written and read
  /// back by name rather than by number.
  /// </summary>
  public static JsonSerializerOptions JsonOptions { get; } = new()
  {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() }
  };

  /// <summary>
  /// Starts a fresh session with no checkpoint; the intent defaults to archive-only and is recorded
  /// in the manifest.
  /// </summary>
  public async Task<ArchiveSession> ArchiveAsync(
    IPhoneStorage phone, IEnumerable<TransferChoice> choices, string root,
    IProgress<SyncProgress>? progress, CancellationToken ct,
    ArchiveIntent intent = ArchiveIntent.ArchiveOnly) =>
    await ArchiveCoreAsync(phone, choices, root, progress, ct, intent, null);

  /// <summary>
  /// Resumes into the checkpoint's archive root and always records the MoveAll intent, whatever
  /// intent the checkpoint was saved with.
  /// </summary>
  internal Task<ArchiveSession> ResumeArchiveAsync(
    IPhoneStorage phone, IEnumerable<TransferChoice> choices, ArchiveSession checkpoint,
    IProgress<SyncProgress>? progress, CancellationToken ct) =>
    ArchiveCoreAsync(phone, choices, checkpoint.ArchiveRoot, progress, ct,
      ArchiveIntent.MoveAll, checkpoint);

  private async Task<ArchiveSession> ArchiveCoreAsync(
    IPhoneStorage phone, IEnumerable<TransferChoice> choices, string root,
    IProgress<SyncProgress>? progress, CancellationToken ct,
    ArchiveIntent intent, ArchiveSession? checkpoint)
  {
    // Prevent a second operation from starting while this one owns the
    // device handle and the manifest.
    if (!await gate.WaitAsync(0, ct))
      throw new InvalidOperationException("Another operation is running.");
    try
    {
    // Made absolute before the reparse-point check, so that check and every later destination and
    // manifest path use the same root.
    root = Path.GetFullPath(root);
    ArchivePaths.RejectReparsePoints(root);
    Directory.CreateDirectory(root);
    // Files marked to stay on the phone never become entries, so they are neither copied nor
    // counted.
    var entries = choices.Where(c => c.Action != MediaAction.LeaveOnPhone)
      .Select(c => new ArchiveEntry { File = c.File, Action = c.Action }).ToList();
    if (checkpoint != null)
    {
      // Keyed by exact, case-sensitive remote path. A prior entry is reused only when the file
      // still matches and its copy was verified; otherwise the fresh entry is copied again.
      var old = checkpoint.Entries.ToDictionary(e => e.File.RemotePath, StringComparer.Ordinal);
      foreach (var entry in entries)
        if (old.TryGetValue(entry.File.RemotePath, out var prior) &&
            ArchiveCheckpoint.SameFile(prior.File, entry.File) &&
            ArchiveCheckpoint.HasVerifiedCopy(prior))
        {
          entry.State = EntryState.Verified;
          entry.LocalPath = prior.LocalPath;
          entry.Sha256 = prior.Sha256;
        }
      // Checkpoint entries that the fresh choices no longer contain are kept so the manifest stays
      // complete. Removed ones stay Removed and the rest become Missing with an explanation;
      // neither state is Pending, so they are not copied.
      var current = entries.Select(e => e.File.RemotePath).ToHashSet(StringComparer.Ordinal);
      foreach (var prior in checkpoint.Entries.Where(e => !current.Contains(e.File.RemotePath)))
        entries.Add(new ArchiveEntry
        {
          File = prior.File, Action = prior.Action, LocalPath = prior.LocalPath,
          Sha256 = prior.Sha256, State = prior.State == EntryState.Removed ? EntryState.Removed : EntryState.Missing,
          Error = prior.State == EntryState.Removed ? null :
            "This previously recorded file is missing from the fresh phone scan. No further cleanup was started."
        });
    }
    // Runs after merging, so a resume whose fresh choices are empty still proceeds when the
    // checkpoint had entries.
    if (entries.Count == 0) throw new InvalidOperationException("Choose at least one file to copy.");
    // The ordinal comparison treats paths that differ only in letter case as distinct sources.
    if (entries.Select(e => e.File.RemotePath).Distinct(StringComparer.Ordinal).Count() != entries.Count)
      throw new InvalidOperationException("The transfer contains duplicate source paths.");
    var required = entries.Where(e => e.State == EntryState.Pending).Sum(e => e.File.Size);
    var drive = new DriveInfo(Path.GetPathRoot(root)!);
    // Only bytes still to copy are required, plus 16 MiB of headroom. Example: two pending files
    // of 100 MiB each need at least 216 MiB free on the drive that holds the root; carried-over
    // verified files add nothing.
    if (drive.AvailableFreeSpace < required + 16L * 1024 * 1024)
      throw new IOException("There is not enough free space in this archive location.");
    var session = new ArchiveSession
    {
      // Reuse the checkpoint's identity. Resuming must update the same
      // manifest instead of masquerading as a new session in history.
      Id = checkpoint?.Id ?? $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}",
      Started = checkpoint?.Started ?? DateTimeOffset.UtcNow,
      Device = phone.Device, ArchiveRoot = root, Entries = entries, Intent = intent
    };
    // Written before any copy starts, so a session that fails on its first file still leaves a
    // record.
    await SaveAsync(session);
    try
    {
      // Removed entries count as verified because their archive copy was rehashed before the phone
      // original was deleted.
      var verifiedFiles = entries.Count(e => e.State is EntryState.Verified or EntryState.Removed);
      var failedFiles = entries.Count(e => e.State == EntryState.Failed);
      var verifiedBytes = entries.Where(e => e.State is EntryState.Verified or EntryState.Removed)
        .Sum(e => e.File.Size);
      var work = entries.Where(e => e.State == EntryState.Pending).ToList();
      // Everything not pending, including Missing and Failed entries, already counts as completed
      // on the progress bar.
      var completed = entries.Count - work.Count;
      progress?.Report(new(completed, entries.Count,
        checkpoint == null
          ? "Preparing copies…"
          : $"Continuing saved transfer · {verifiedFiles:N0} copies already verified · {work.Count:N0} left to copy", verifiedFiles, verifiedBytes, null, failedFiles));
      // Enumeration is sequential because MTP handles are session-oriented.
      var connectionLost = false;
      for (int i = 0; i < work.Count; i++)
      {
        // Cancellation between files leaves the remaining entries Pending; the outer handler turns
        // it into a status instead of rethrowing.
        ct.ThrowIfCancellationRequested();
        var entry = work[i];
        progress?.Report(new(completed, entries.Count,
          "Copying " + entry.File.Name, verifiedFiles, verifiedBytes, null, failedFiles));
        try
        {
          // Wraps per-file activity in an overall report that keeps the current counters, so byte
          // progress for this file shows without moving the completed count.
          var activityProgress = new InlineProgress<FileActivity>(activity =>
            progress?.Report(new(completed, entries.Count,
              activity.Step + " · " + entry.File.Name, verifiedFiles, verifiedBytes,
              activity, failedFiles)));
          // The copy runs through the recovery helper, whose callback reports each reconnection
          // attempt for this file at zero progress.
          await PhoneReadRecovery.RunAsync(phone,
            async () => { await CopyOneAsync(phone, session, entry, activityProgress, ct); return true; },
            attempt => activityProgress.Report(new(entry.File.Name,
              $"Recovering USB connection · attempt {attempt} of 2 · saved progress kept",
              0, entry.File.Size, 0)), ct);
        }
        catch (OperationCanceledException)
        {
          // Rethrown so the outer handler records a cancellation status instead of marking this
          // file Failed.
          throw;
        }
        catch (Exception ex)
        {
          entry.State = EntryState.Failed;
          entry.Error = ex.Message;
          failedFiles++;
          // An unavailable phone ends the loop once this entry is saved; entries not yet tried
          // stay Pending.
          connectionLost = PhoneUnavailableException.IsUnavailable(ex);
        }
        // CopyOneAsync sets Verified only as its last step, so an entry whose copy threw is never
        // counted here.
        if (entry.State == EntryState.Verified)
        {
          verifiedFiles++;
          verifiedBytes += entry.File.Size;
        }
        completed++;
        // Saving after each file keeps the checkpoint current, with every finished entry recorded
        // up to this point.
        await SaveAsync(session);
        progress?.Report(new(completed, entries.Count,
          (entry.State == EntryState.Verified ? "Verified " : "Retained ") + entry.File.Name,
          verifiedFiles, verifiedBytes, null, failedFiles));
        if (connectionLost) break;
      }
      // A lost connection takes priority over per-file errors when the status is chosen.
      session.Status = connectionLost
        ? "Connection lost; unlock phone to retry"
        : entries.Any(e => e.State == EntryState.Failed) ? "Completed with errors" : "Archive verified";
    }
    catch (OperationCanceledException)
    {
      // Cancellation is absorbed here: the session is still saved and returned, and the entry in
      // progress keeps its earlier state because CopyOneAsync sets Verified only at the end.
      session.Status = "Canceled; device unchanged";
    }
    await SaveAsync(session);
    // Final counts are recomputed from entry states because cancellation can skip the loop's own
    // counter updates.
    progress?.Report(new(entries.Count(e => e.State != EntryState.Pending), entries.Count,
      session.Status, entries.Count(e => e.State is EntryState.Verified or EntryState.Removed),
      entries.Where(e => e.State is EntryState.Verified or EntryState.Removed).Sum(e => e.File.Size),
      null, entries.Count(e => e.State == EntryState.Failed)));
    return session;
    }
    finally
    {
      // Released on every path, including validation errors and failed saves, so the next
      // operation can start.
      gate.Release();
    }
  }

  /// <summary>
  /// Marks an entry Verified only after three checks pass: the source matches the scan, the local
  /// bytes hash to the source's SHA-256, and a second source fingerprint equals the first.
  /// </summary>
  private static async Task CopyOneAsync(IPhoneStorage phone, ArchiveSession session,
    ArchiveEntry entry, IProgress<FileActivity>? progress, CancellationToken ct)
  {
    var lastReport = 0L;
    // Each phase maps its own byte fraction into a slice of one overall bar: fingerprint 0 to
    // 0.30, checking an existing copy 0.30 to 0.65, copying 0.30 to 0.60, verifying 0.60 to 0.70,
    // rechecking 0.70 to 1.00. Example: a copy half done reports 0.30 + 0.30 × 0.5 = 0.45.
    IProgress<StorageProgress> CreateReporter(string step, double offset, double span) => new InlineProgress<StorageProgress>(p =>
    {
      var now = Stopwatch.GetTimestamp();
      // Intermediate updates within 150 ms of the last one are dropped, while the zero-byte and
      // all-bytes reports always pass. lastReport is shared by every reporter for this file, so
      // the throttle carries across phases.
      if (p.Bytes != 0 && p.Bytes != p.TotalBytes &&
          Stopwatch.GetElapsedTime(lastReport, now).TotalMilliseconds < 150) return;
      lastReport = now;
      var fraction = p.TotalBytes == 0 ? 0 : (double)p.Bytes / p.TotalBytes;
      progress?.Report(new(entry.File.Name, step, p.Bytes, p.TotalBytes, offset + span * fraction));
    });
    async Task<Fingerprint> FingerprintSourceAsync(string step, double offset, double span)
    {
      var fingerprintProgress = CreateReporter(step, offset, span);
      fingerprintProgress.Report(new(0, entry.File.Size));
      // Phones that can report progress are fingerprinted through that interface; others use the
      // plain call and show only the initial zero report.
      return phone is IPhoneStorageProgress progressAware
        ? await progressAware.FingerprintWithProgressAsync(entry.File.RemotePath, fingerprintProgress, ct)
        : await phone.FingerprintAsync(entry.File.RemotePath, ct);
    }

    var original = await FingerprintSourceAsync("Reading source checksum", 0, 0.30);
    // Times are compared in whole seconds, so sub-second differences between the scan and this
    // read are ignored.
    if (original.Size != entry.File.Size || original.Modified.ToUnixTimeSeconds() != entry.File.Modified.ToUnixTimeSeconds())
      throw new IOException("This file changed after the scan. Scan the device again.");
    var destination = ArchivePaths.Destination(session.ArchiveRoot, session.Device, entry.File);
    ArchivePaths.RejectReparsePoints(destination);
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
    // An existing file with the same size and hash is reused and the copy below is skipped. A
    // different file keeps its name, and the new copy gets a 10-hex-character suffix, so photo.jpg
    // becomes photo_ followed by those ten characters and .jpg.
    if (File.Exists(destination) && !await MatchesAsync(destination, original, ct,
      CreateReporter("Checking existing local copy", 0.30, 0.35)))
      destination = Path.Combine(Path.GetDirectoryName(destination)!,
        Path.GetFileNameWithoutExtension(destination) + "_" + Guid.NewGuid().ToString("N")[..10] + Path.GetExtension(destination));
    // A unique temporary name keeps a partial copy from ever sitting at the final path.
    var temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
    try
    {
      if (!File.Exists(destination))
      {
        var copyProgress = CreateReporter("Copying to PC", 0.30, 0.30);
        copyProgress.Report(new(0, entry.File.Size));
        if (phone is IPhoneStorageProgress progressPhone)
          await progressPhone.CopyWithProgressAsync(entry.File.RemotePath, temp, copyProgress, ct);
        else
          await phone.CopyAsync(entry.File.RemotePath, temp, ct);
        // Verification runs on the temporary file, so a bad copy is never moved into place; the
        // finally block deletes it.
        if (!await MatchesAsync(temp, original, ct, CreateReporter("Verifying local copy", 0.60, 0.10)))
          throw new IOException("Copy verification failed. The device file has been kept.");
        // Forces the copied bytes to disk before the rename makes them visible under the final
        // name.
        using (var f = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
          f.Flush(true);
        File.SetLastWriteTimeUtc(temp, entry.File.Modified.UtcDateTime);
        // Without overwrite this throws if a file appeared at the destination after the existence
        // check; the entry then fails and the temporary file is removed.
        File.Move(temp, destination);
      }
      // Runs even when an existing copy was reused, so a source that changed during the transfer
      // is never marked Verified.
      var latest = await FingerprintSourceAsync("Rechecking source checksum", 0.70, 0.30);
      if (latest != original)
        throw new IOException("The source changed during transfer. Scan again before cleanup.");
      // LocalPath may be the suffixed name chosen above. The recorded hash is the phone's, which
      // the local copy was shown to match.
      entry.LocalPath = destination;
      entry.Sha256 = original.Sha256;
      entry.State = EntryState.Verified;
    }
    finally
    {
      // After a successful move the temporary file is gone; otherwise a leftover partial is
      // deleted whether copying, verifying or moving failed.
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  /// <summary>
  /// Removes the phone originals of the session's cleanup candidates one at a time. Each must pass
  /// a fresh local hash check and a phone fingerprint check before its Removing state is saved and
  /// the removal is requested.
  /// </summary>
  public async Task CleanupAsync(IPhoneStorage phone, ArchiveSession session,
    string confirmation, IProgress<SyncProgress>? progress, CancellationToken ct)
  {
    // Checked before the gate is taken, so an unsupported device fails without holding up other
    // operations.
    if (!phone.Device.AllowsCleanup)
      throw new NotSupportedException("Cleanup is unavailable on this platform; originals are retained.");
    // Use the same exclusivity gate as archival. Manifest state must have
    // exactly one mutating writer, especially for long device removals.
    if (!await gate.WaitAsync(0, ct))
      throw new InvalidOperationException("Another operation is running.");
    try
    {
    var candidates = session.CleanupCandidates.ToList();
    if (candidates.Count == 0) throw new InvalidOperationException("No verified files are marked for removal.");
    // The typed confirmation must name the exact candidate count; for three candidates it must be
    // "REMOVE 3". A review whose count no longer matches is rejected.
    if (confirmation != $"REMOVE {candidates.Count}")
      throw new InvalidOperationException("The cleanup confirmation does not match this review.");
    // Stops files from being removed from a phone other than the one this archive was made from.
    if (phone.Device != session.Device)
      throw new InvalidOperationException("The connected device does not match this archive.");
    session.Status = "Cleaning device";
    await SaveAsync(session);
    try
    {
      var connectionLost = false;
      for (int i = 0; i < candidates.Count; i++)
      {
        ct.ThrowIfCancellationRequested();
        var entry = candidates[i];
        var lastSignal = 0L;
        progress?.Report(new(i, candidates.Count, "Rechecking " + entry.File.Name, 0, 0, null, 0));
        // Cancellation can be observed after the removal begins but before
        // this call returns. Pre-removal cancellation may remain Verified;
        // anything after that boundary is recorded as outcome-unknown instead.
        var removalStarted = false;
        try
        {
          // Without both a local path and a hash, no copy can be proven, so the entry fails before
          // the phone is touched.
          if (entry.LocalPath == null || entry.Sha256 == null) throw new IOException("Missing archive verification.");
          ArchivePaths.AssertInside(session.ArchiveRoot, entry.LocalPath);
          ArchivePaths.RejectReparsePoints(entry.LocalPath);
          await using var local = new FileStream(entry.LocalPath, FileMode.Open,
            FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
          using var localHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
          var buffer = new byte[1024 * 1024];
          long bytes = 0;
          int c;
          IProgress<StorageProgress> CreateReporter(string step, double offset, double span) => new InlineProgress<StorageProgress>(p =>
          {
            var now = Stopwatch.GetTimestamp();
            if (p.Bytes != 0 && p.Bytes != p.TotalBytes &&
                Stopwatch.GetElapsedTime(lastSignal, now).TotalMilliseconds < 150) return;
            lastSignal = now;
            // The outer cleanup report has already accumulated every file
            // completed so far. Attach the byte counters to that report instead
            // of emitting a second current-file report that would make the
            // overall list and file bars double-count progress.
            var label = $"{step} · {entry.File.Name}";
            var fraction = p.TotalBytes == 0 ? 0 : (double)p.Bytes / p.TotalBytes;
            progress?.Report(new(i, candidates.Count, label, 0, 0,
              new FileActivity(entry.File.Name, step, p.Bytes, p.TotalBytes, offset + span * fraction), 0));
          });
          var localProgress = CreateReporter("Rechecking local archive", 0, 0.25);
          localProgress.Report(new(0, entry.File.Size));
          // The whole archive copy is rehashed on every cleanup, so a copy that changed after
          // archiving keeps the phone original in place.
          while ((c = await local.ReadAsync(buffer, ct)) > 0)
          {
            localHash.AppendData(buffer.AsSpan(0, c));
            bytes += c;
            localProgress.Report(new(bytes, entry.File.Size));
          }
          var localDigest = Convert.ToHexStringLower(localHash.GetHashAndReset());
          // Both the length and the digest must equal the values recorded at archive time.
          if (local.Length != entry.File.Size || localDigest != entry.Sha256)
            throw new IOException("The archive copy has changed. Source retained.");
          // The archived bytes must be proven against the phone's current
          // object.
          var expected = new Fingerprint(entry.File.Size, entry.File.Modified, entry.Sha256);
          var phoneProgress = CreateReporter("Rechecking phone before cleanup", 0.25, 0.35);
          phoneProgress.Report(new(0, entry.File.Size));
          // The expected fingerprint combines the scan's size and time with the archived hash; any
          // difference from the phone's current fingerprint keeps the source.
          var current = phone is IPhoneStorageProgress recheckProgress
            ? await recheckProgress.FingerprintWithProgressAsync(
              entry.File.RemotePath, phoneProgress, ct)
            : await phone.FingerprintAsync(entry.File.RemotePath, ct);
          if (current != expected) throw new IOException("The device file has changed. Source retained.");
          // Persist the removal intent before the destructive operation. A
          // checkpoint failure here must not delete a verified source.
          entry.State = EntryState.Removing;
          await SaveAsync(session);
          // A cancellation that arrives during the save above is still seen before removal starts,
          // and the catch below returns the entry to Verified.
          ct.ThrowIfCancellationRequested();
          removalStarted = true;
          var removeProgress = CreateReporter(
            "Final source verification before removal", 0.60, 0.40);
          removeProgress.Report(new(0, entry.File.Size));
          // The same expected fingerprint goes to the removal call as well, so the phone side
          // compares against what was just checked.
          if (phone is IPhoneStorageProgress removable)
            await removable.RemoveWithProgressAsync(
              entry.File.RemotePath, expected, removeProgress, ct);
          else
            await phone.RemoveVerifiedAsync(entry.File.RemotePath, expected, ct);
          entry.State = EntryState.Removed;
          entry.Error = null;
        }
        catch (OperationCanceledException)
        {
          // The rethrow skips the per-file save below; the outer handler and the save after it
          // persist this state.
          entry.State = removalStarted ? EntryState.CleanupFailed : EntryState.Verified;
          entry.Error = removalStarted
            ? "Canceled while removal was in progress. Scan the device to confirm whether the source is still present."
            : null;
          throw;
        }
        catch (ArchivePersistenceException)
        {
          // The only save inside this try is the Removing checkpoint, so this handles its failure
          // before removal starts. The rethrow passes the outer handler, which catches only
          // cancellation, and leaves the method.
          entry.State = EntryState.CleanupFailed;
          entry.Error = "Checkpoint could not be saved before removal. Original retained.";
          throw;
        }
        catch (Exception ex)
        {
          // A failed recheck before removal marks Failed. Once removal has started, the phone-side
          // outcome is unknown, so CleanupFailed asks for a rescan.
          entry.State = removalStarted ? EntryState.CleanupFailed : EntryState.Failed;
          entry.Error = removalStarted
            ? "Removal could not be confirmed. Scan the device to check its presence. " + ex.Message
            : ex.Message;
          // A lost connection stops the loop after this entry is saved; later candidates stay
          // Verified.
          connectionLost = PhoneUnavailableException.IsUnavailable(ex);
        }
        await SaveAsync(session);
        progress?.Report(new(i + 1, candidates.Count,
          (entry.State == EntryState.Removed ? "Removed " : "Check ") + entry.File.Name, 0, 0, null, 0));
        if (connectionLost) break;
      }
      session.Status = connectionLost
        ? "Connection lost during cleanup; check file results"
        : candidates.Any(e => e.State is EntryState.Failed or EntryState.CleanupFailed)
          ? "Cleanup completed with errors"
          : "Cleanup complete";
    }
    catch (OperationCanceledException)
    {
      session.Status = "Cleanup canceled; see individual file results";
    }
    await SaveAsync(session);
    // Entries still Verified, whether never tried or canceled before removal, count as not done;
    // Removed, Failed and CleanupFailed count as done.
    progress?.Report(new(candidates.Count(e => e.State != EntryState.Verified), candidates.Count, session.Status, 0, 0, null, 0));
    }
    finally
    {
      gate.Release();
    }
  }

  /// <summary>
  /// Re-fingerprints Verified entries that were carried into a new transfer. At the first failure
  /// it saves the session and returns false. It returns true when every carried entry matches,
  /// including when none are carried, and it does not save on success.
  /// </summary>
  internal async Task<bool> RevalidateSavedSourcesAsync(
    IPhoneStorage phone, ArchiveSession session, IReadOnlySet<string> carriedPaths,
    IProgress<SyncProgress>? progress, CancellationToken ct)
  {
    if (!await gate.WaitAsync(0, ct)) throw new InvalidOperationException("Another operation is running.");
    try
    {
      // Only Verified entries whose remote path is in carriedPaths are checked; entries in other
      // states are left alone.
      var carried = session.Entries.Where(e => e.State == EntryState.Verified &&
        carriedPaths.Contains(e.File.RemotePath)).ToList();
      for (var i = 0; i < carried.Count; i++)
      {
        ct.ThrowIfCancellationRequested();
        var entry = carried[i];
        try
        {
          var lastReport = 0L;
          var reporter = new InlineProgress<StorageProgress>(p =>
          {
            var now = Stopwatch.GetTimestamp();
            if (p.Bytes != 0 && p.Bytes != p.TotalBytes &&
                Stopwatch.GetElapsedTime(lastReport, now).TotalMilliseconds < 150) return;
            lastReport = now;
            // The fraction covers this file alone, while the overall count stays at i until the
            // file passes.
            progress?.Report(new(i, carried.Count,
              "Rechecking saved phone file before cleanup · " + entry.File.Name,
              0, 0, new(entry.File.Name, "Rechecking saved phone file before cleanup",
                p.Bytes, p.TotalBytes,
                p.TotalBytes > 0 ? (double)p.Bytes / p.TotalBytes : 0), 0));
          });
          reporter.Report(new(0, entry.File.Size));
          // The read goes through the same recovery helper used for archiving; its retry message
          // states that cleanup has not started.
          var current = await PhoneReadRecovery.RunAsync(phone,
            () => phone is IPhoneStorageProgress progressPhone
              ? progressPhone.FingerprintWithProgressAsync(
                entry.File.RemotePath, reporter, ct)
              : phone.FingerprintAsync(entry.File.RemotePath, ct),
            attempt => progress?.Report(new(i, carried.Count,
              "Recovering USB connection before cleanup", 0, 0,
              new(entry.File.Name,
                $"Recovering USB connection · attempt {attempt} of 2 · cleanup has not started",
                0, entry.File.Size, 0), 0)),
            ct);
          // Built the same way as the fingerprint CleanupAsync compares against: scan size and
          // time with the stored hash.
          if (current != new Fingerprint(entry.File.Size, entry.File.Modified, entry.Sha256!))
          {
            // Set before the throw, so the catch below marks the entry Failed and the flag stays
            // set.
            entry.RequiresCopy = true;
            throw new IOException("The phone file changed since its saved copy. It needs copying again; no cleanup was started.");
          }
          progress?.Report(new(i + 1, carried.Count,
            "Saved phone file rechecked · " + entry.File.Name, 0, 0, null, 0));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
          entry.State = EntryState.Failed;
          entry.Error = ex.Message;
          // Separates a lost connection from a mismatch; in both cases nothing on the phone was
          // removed.
          session.Status = PhoneUnavailableException.IsUnavailable(ex)
            ? "Connection lost during saved-copy verification; originals kept"
            : "Saved-copy verification failed; originals kept";
          await SaveAsync(session);
          return false;
        }
      }
      return true;
    }
    finally { gate.Release(); }
  }

  /// <summary>
  /// Returns true only when the file has exactly the expected size and a matching SHA-256 in
  /// lowercase hex. A missing file returns false, and a length mismatch returns false before any
  /// byte is read.
  /// </summary>
  public static async Task<bool> MatchesAsync(string path, Fingerprint expected,
    CancellationToken ct, IProgress<StorageProgress>? progress = null)
  {
    if (!File.Exists(path)) return false;
    ArchivePaths.RejectReparsePoints(path);
    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
      FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
    if (stream.Length != expected.Size) return false;
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var buffer = new byte[1024 * 1024];
    int read; long bytes = 0;
    progress?.Report(new(0, expected.Size));
    while ((read = await stream.ReadAsync(buffer, ct)) > 0)
    {
      hash.AppendData(buffer.AsSpan(0, read));
      bytes += read;
      progress?.Report(new(bytes, expected.Size));
    }
    // The byte count is checked again because the file can change length while it is read after
    // the Length check.
    return bytes == expected.Size && Convert.ToHexStringLower(hash.GetHashAndReset()) == expected.Sha256;
  }

  public static async Task SaveAsync(ArchiveSession session)
  {
    // The manifest folder lives inside the archive root, so each archive location keeps its own
    // history.
    var manifests = Path.Combine(session.ArchiveRoot, ".zalderen-sync", "manifests");
    try
    {
      ArchivePaths.RejectReparsePoints(session.ArchiveRoot);
      ArchivePaths.RejectReparsePoints(manifests);
      Directory.CreateDirectory(manifests);
      var final = Path.Combine(manifests, session.Id + ".json");
      ArchivePaths.RejectReparsePoints(final);
      // Serializing to a side file first means a crash during the write leaves the previous
      // manifest untouched.
      var temp = final + ".tmp";
      await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
      {
        await JsonSerializer.SerializeAsync(stream, session, JsonOptions);
        await stream.FlushAsync();
        // FlushAsync passes buffered data to the OS, and Flush(true) then asks for it to reach the
        // disk before the rename.
        stream.Flush(true);
      }
      // Overwrites the manifest for this session ID, so each save replaces the whole record
      // instead of appending to it.
      File.Move(temp, final, true);
      // Earlier revisions kept a live copy at manifests/active.json. If such
      // a file survives from an older build, remove it.
      var active = Path.Combine(manifests, "active.json");
      if (File.Exists(active)) File.Delete(active);
    }
    catch (Exception ex)
    {
      // Every failure, including path rejections and serialization errors, is wrapped with the
      // session and the temporary path; CleanupAsync catches this type apart from other errors.
      throw new ArchivePersistenceException(
        session, Path.Combine(manifests, session.Id + ".json.tmp"), ex);
    }
  }

  /// <summary>
  /// Delete sharing lets a save replace or delete the manifest while it is open for reading.
  /// </summary>
  public static FileStream OpenManifestRead(string path) => new(path, FileMode.Open,
    FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous);

  public static async Task<IReadOnlyList<ArchiveSession>> HistoryAsync(string root,
    CancellationToken ct = default)
  {
    var dir = Path.Combine(root, ".zalderen-sync", "manifests");
    if (!Directory.Exists(dir)) return [];
    var sessions = new List<ArchiveSession>();
    // Session IDs begin with a UTC timestamp in yyyyMMdd-HHmmss form, so descending name order
    // lists the newest sessions first. Leftover .json.tmp files do not match the pattern.
    foreach (var path in Directory.EnumerateFiles(dir, "*.json").OrderDescending())
    {
      ct.ThrowIfCancellationRequested();
      // Malformed JSON is skipped so that one damaged manifest does not hide the rest; I/O errors
      // are not caught and end the listing.
      try
      {
        await using var stream = OpenManifestRead(path);
        var session = await JsonSerializer.DeserializeAsync<ArchiveSession>(stream, JsonOptions, ct);
        if (session != null) sessions.Add(session);
      }
      catch (JsonException) { }
    }
    return sessions;
  }
}
