/*
 * Rebuilds an interrupted archive session in the same archive folder and reuses local copies whose
 * contents still check out. RestoreAsync gathers verified entries from the previous session and
 * from the folder's history for the same device. It matches each previous entry to them by remote
 * path, size and modification time, then rehashes the local file. Entries whose earlier copy can't
 * be confirmed go back to pending so they get copied again.
 */
namespace DalvaRo.Core;

public static class ArchiveCheckpoint
{
    /// <summary>
    /// A file counts as the same only if all three fields agree, so a file edited on the device
    /// under the same path won't match.
    /// </summary>
    public static bool SameFile(MediaFile a, MediaFile b) =>
        a.RemotePath == b.RemotePath && a.Size == b.Size && a.Modified == b.Modified;

    /// <summary>
    /// An entry proves a copy only when it has both a local path and a hash and its state is past
    /// verification; Pending or failed entries never do.
    /// </summary>
    public static bool HasVerifiedCopy(ArchiveEntry entry) => entry.LocalPath is not null && entry.Sha256 is not null &&
        entry.State is EntryState.Verified or
            EntryState.SourceRemoved or
            EntryState.SourceCleanupFailed or
            EntryState.AlreadyPresent or
            EntryState.RemovalUnconfirmed;

    public static async Task<ArchiveSession> RestoreAsync(
        ArchiveSession previous,
        string destination,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        var root = Path.GetFullPath(destination);
        // Case and a trailing separator are ignored, so "D:\Arch\" and "d:\arch" count as the same
        // folder.
        if (!string.Equals(root.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(previous.ArchiveRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Continue this transfer in its original archive folder.");
        ArchivePaths.AssertInside(Path.Combine(root, ".zalderen-sync", "manifests"), previous.ManifestPath);
        ArchivePaths.RejectReparsePoints(root);

        var history = await ArchiveEngine.HistoryAsync(root, ct);
        // The previous session is put first so its own verified entries are candidates too;
        // sessions from another device or transport, or another root, are filtered out.
        var candidates = new[] { previous }.Concat(history)
            .Where(s => s.Device.Serial == previous.Device.Serial
                && s.Device.Transport == previous.Device.Transport
                && string.Equals(Path.GetFullPath(s.ArchiveRoot).TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.Entries)
            .Where(HasVerifiedCopy)
            .GroupBy(e => e.File.RemotePath, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var restored = new ArchiveSession
        {
            Id = previous.Id,
            Started = previous.Started,
            Device = previous.Device,
            ArchiveRoot = root,
            Intent = previous.Intent,
            Status = previous.Status
        };
        // Caches each rehash by path, hash and size, so a file referenced by several sessions or
        // entries is read only once.
        var checkedCopies = new Dictionary<(string Path, string Hash, long Size), bool>();
        var count = 0;
        foreach (var original in previous.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var entry = new ArchiveEntry
            {
                File = original.File,
                Action = original.Action,
                State = original.State,
                Error = original.Error,
                RequiresCopy = original.RequiresCopy
            };
            // Entries already marked as needing a copy skip the search.
            if (!original.RequiresCopy && candidates.TryGetValue(entry.File.RemotePath, out var verified))
            {
                // The first proof whose file still verifies wins; the break below stops the loop.
                foreach (var proof in verified.Where(e => SameFile(e.File, entry.File)))
                {
                    var local = proof.LocalPath!;
                    var hash = proof.Sha256!;
                    bool ok;
                    try
                    {
                        ArchivePaths.AssertInside(root, local);
                        var key = (local, hash, entry.File.Size);
                        if (!checkedCopies.TryGetValue(key, out ok))
                            checkedCopies[key] = ok = await ArchiveEngine.MatchesAsync(
                                local,
                                new Fingerprint(entry.File.Size, entry.File.Modified, hash),
                                ct);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable file counts as a mismatch, and the next proof is tried.
                        ok = false;
                    }
                    if (!ok) continue;
                    entry.LocalPath = local;
                    entry.Sha256 = hash;
                    // Removal states are kept because they record what happened to the device's
                    // source; any other state becomes Verified.
                    entry.State = original.State is EntryState.SourceRemoved or
                        EntryState.SourceCleanupFailed or
                        EntryState.RemovalUnconfirmed
                            ? original.State
                            : EntryState.Verified;
                    if (entry.State == EntryState.Verified)
                        entry.Error = null;
                    count++;
                    break;
                }
            }
            // The entry had a copy before, but no proof could be re-verified now, so it must be
            // copied again.
            if (entry.LocalPath is null && HasVerifiedCopy(original))
            {
                entry.State = EntryState.Pending;
                entry.RequiresCopy = true;
                entry.Error = "The saved local copy needs to be copied and verified again.";
            }
            restored.Entries.Add(entry);
            // Reports the running count of reused copies after every entry, so the same number may
            // repeat.
            progress?.Report(count);
        }
        return restored;
    }
}
