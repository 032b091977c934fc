/*
 * Walks a phone's MTP storage breadth-first from the root, keeping every recognized media file
 * outside the Android data and obb trees in a path-keyed inventory and returning them as a scan
 * result. Fingerprinting, copying and removal accept only paths in that inventory. Each of them
 * re-reads the live object through CheckedAsync and requires the object ID recorded at scan time.
 * The copy and hash paths also compare size and date before and after streaming, so a changed
 * source fails instead of being trusted. Reopening the session or rescanning clears the inventory
 * first, so a path that has not been scanned again is rejected.
 */
using System.Security.Cryptography;

namespace DalvaRo.Core;

/// <summary>One MTP file or folder object as reported by the device.</summary>
public record MtpObject(string ObjectId, string Path, bool IsDirectory, long Size, DateTimeOffset? Modified, bool IsLink = false);

/// <summary>Phone-storage implementation backed by a shell Storage/MTP session.</summary>
public sealed class MtpPhoneStorage(IMtpConnection connection, IProgress<string>? scanProgress = null, Action? onStorageAvailable = null) : IPhoneStorage, IPhoneStorageProgress, IPhoneConnectionRecovery, IPhoneInventoryRecovery
{
    /// <summary>
    /// Connection used for every device call; recovery reopens this same object rather than
    /// replacing it.
    /// </summary>
    IMtpConnection current = connection;
    /// <summary>
    /// Receives a human-readable line once per folder dequeued during a scan.
    /// </summary>
    private readonly IProgress<string>? scanProgress = scanProgress;
    private readonly Action? onStorageAvailable = onStorageAvailable;

    /// <summary>Shell identity and capabilities for safety profiles and startup checks.</summary>
    public PhoneDevice Device => current.Device;

    /// <summary>Reopens the MTP session, then rescans; stale IDs are never usable.</summary>
    public async Task<bool> RecoverAsync(CancellationToken ct)
    {
        if (!await ReopenForScanAsync(ct)) return false;
        // An incomplete scan or an IOException, such as the scan finding no media but having
        // warnings, reports failure. Cancellation still propagates.
        try { return (await ScanAsync(ct)).IsComplete; }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return false; }
    }
    /// <summary>Reopens Windows MTP and clears transient identity without declaring the phone ready.</summary>
    public async Task<bool> ReopenForScanAsync(CancellationToken ct)
    {
        scanned.Clear();
        // Cleared first, so even a failed reopen leaves no usable entries. A connection that does
        // not implement session recovery always yields false.
        return current is IMtpSessionRecovery recovery && await recovery.ReopenAsync(ct);
    }

    /// <summary>
    /// The inventory CheckedAsync checks against, filled only by ScanAsync. The ordinal comparer
    /// means paths that differ only in letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, MtpObject> scanned = new(StringComparer.Ordinal);

    /// <summary>Recursive public-media scan with metadata but no whole-file reads. Private sandboxes are excluded; only recognized media types are listed.</summary>
    public async Task<ScanResult> ScanAsync(CancellationToken ct)
    {
        // Clearing before the walk means a scan that throws leaves an empty inventory, so every
        // transfer and removal is refused until a scan completes.
        scanned.Clear();
        var warnings = new List<string>();
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue(("/", 0));
        // Tracks every object ID seen, folders included, so an object reported in two places or
        // reached through a loop is kept once.
        var seenObjects = new HashSet<string>(StringComparer.Ordinal);
        var files = new List<MediaFile>();
        var storageFound = false; int checkedFolders = 0;
        while (queue.TryDequeue(out var folder))
        {
            ct.ThrowIfCancellationRequested();
            // checkedFolders is incremented inside the message, so it counts folders dequeued
            // before this one.
            scanProgress?.Report($"Scanning USB media · {files.Count:N0} photos and videos found · {checkedFolders++:N0} folders checked");
            IReadOnlyList<MtpObject> children;
            // Unavailability errors abort the whole scan. Any other read error only skips this
            // folder and its subtree, recorded as a warning.
            try { children = await current.ChildrenAsync(folder.Path, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when (PhoneUnavailableException.IsUnavailable(exception)) { throw new PhoneUnavailableException("The Windows USB session stopped during the media scan.", exception); }
            catch (Exception exception) { warnings.Add($"Could not read {folder.Path}: {exception.Message}"); continue; }
            foreach (var child in children)
            {
                ct.ThrowIfCancellationRequested();
                // Checked in order: an entry outside this folder, an empty ID or a link; then a
                // repeated ID; then the private-sandbox exclusion, which is skipped without a
                // warning.
                if (!IsDirectChild(folder.Path, child.Path) || string.IsNullOrWhiteSpace(child.ObjectId) || child.IsLink) warnings.Add("A linked or invalid device entry was excluded.");
                else if (!seenObjects.Add(child.ObjectId)) warnings.Add("A repeated device object was excluded.");
                else if (!Excluded(child.Path))
                {
                    if (child.IsDirectory)
                    {
                        // Storage counts as available once the root shows any folder that is not
                        // excluded; the callback fires only once per scan.
                        if (folder.Depth == 0 && !storageFound)
                        {
                            storageFound = true;
                            onStorageAvailable?.Invoke();
                        }
                        // Children of a folder at depth 64 are not queued. Once more than 200,000
                        // IDs have been seen, no further folders are queued.
                        if (folder.Depth >= 64 || seenObjects.Count > 200_000) warnings.Add("Device folder enumeration exceeded its safe limit."); else queue.Enqueue((child.Path, folder.Depth + 1));
                    }
                    else
                    {
                        var kind = MediaTypes.Kind(child.Path);
                        if (kind is not null)
                        {
                            // A second entry with an already-inventoried path is dropped and the
                            // first is kept; a negative size is dropped as well.
                            if (child.Size < 0 || scanned.ContainsKey(child.Path)) { warnings.Add("Invalid or ambiguous media metadata was excluded."); continue; }
                            // A missing date still lists the file, with the Unix epoch standing in
                            // for sorting and fingerprints.
                            if (child.Modified is null) warnings.Add($"Modification date not reported for {child.Path}. Automatic cleanup will remain disabled.");
                            scanned.Add(child.Path, child);
                            files.Add(new MediaFile(child.Path, child.Size, child.Modified ?? DateTimeOffset.UnixEpoch, MediaTypes.Source(child.Path), kind));
                        }
                    }
                }
            }
        }
        if (!storageFound) throw new PhoneStorageAccessException("Your device is connected, but photo access is not enabled. Unlock your phone and follow the on-screen phone setup steps.");
        // An empty result is only accepted when nothing went wrong; otherwise the phone could be
        // mistaken for empty.
        if (files.Count == 0 && warnings.Count > 0) throw new IOException("The phone could not be fully scanned. It has not been confirmed empty. " + warnings[0]);
        // Readiness is taken before the informational notes below are added, so those notes never
        // make a scan incomplete.
        var ready = warnings.Count == 0;
        if (Device.IsApple) warnings.Add("Apple USB import includes only locally exposed Photos media. Download iCloud originals to the device first. Live Photo image/video components are archived separately. Private app files and cloud-only originals are excluded. Cleanup is unavailable because iCloud deletion effects cannot be verified over USB.");
        warnings.Add("Connected through Windows USB file transfer (MTP). Only locally stored media exposed by the phone is included; private, cloud-only and Secure Folder media are excluded.");
        // Newest files come first; warnings are deduplicated and capped at 30.
        return new ScanResult(files.OrderByDescending(f => f.Modified).ToList(), warnings.Distinct().Take(30).ToList(), ready);
    }

    /// <summary>True for app-private mobile sandbox trees that must never be importable or cleanup-eligible.</summary>
    public static bool Excluded(string path) => HasComponent(path, "Android", "data") || HasComponent(path, "Android", "obb");

    private static bool HasComponent(string path, string parent, string child)
    {
        var parts = path.Split('/');
        // For "/Phone/Android/data/x.jpg" the segments are "", "Phone", "Android", "data" and
        // "x.jpg"; pair i=2 matches, so the path is excluded. Any depth matches, ignoring case.
        return Enumerable.Range(0, Math.Max(0, parts.Length - 1)).Any(i => parts[i].Equals(parent, StringComparison.OrdinalIgnoreCase) && parts[i + 1].Equals(child, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Accepts only one segment relative to the requested parent; prevents Shell path recursion surprises.</summary>
    public static bool IsDirectChild(string parent, string path)
    {
        // Skip(1) drops the empty segment before the leading slash; any other empty segment, such
        // as one from a trailing or doubled slash, rejects the path.
        if (!path.StartsWith('/') || path.Contains('\\') || path.Contains('\0') || path.Split('/')
            .Skip(1).Any(p => p is "" or "." or "..")) return false;
        var slash = path.LastIndexOf('/');
        // For "/DCIM/a.jpg" the last slash is at 5, giving "/DCIM"; for "/a.jpg" it is at 0, which
        // maps to the root "/". The result must equal the parent exactly.
        return (slash == 0 ? "/" : path[..slash]) == parent;
    }
    private async Task<MtpObject> CheckedAsync(string path, CancellationToken ct)
    {
        // Type and exclusion are checked again even for inventoried paths.
        if (!scanned.TryGetValue(path, out var known) || MediaTypes.Kind(path) is null || Excluded(path)) throw new IOException("This file is outside the scanned media inventory.");
        var live = await current.FileAsync(path, ct);
        // A matching object ID ties the live object to the one scanned; size and date are compared
        // separately by callers through SameMetadata.
        if (live.IsDirectory || live.IsLink || live.Path != path || live.ObjectId != known.ObjectId) throw new IOException("The device object changed after scanning. Rescan before transferring or removing it.");
        return live;
    }
    private static bool SameMetadata(MtpObject a, MtpObject b) => a.ObjectId == b.ObjectId && a.Path == b.Path && a.Size == b.Size && a.Modified == b.Modified && !b.IsDirectory && !b.IsLink;
    /// <summary>
    /// Only errors classed as the phone becoming unavailable are rewrapped; all other exceptions
    /// pass through unchanged.
    /// </summary>
    private static async Task<T> Protect<T>(Func<Task<T>> work)
    {
        try { return await work(); }
        catch (Exception exception) when (PhoneUnavailableException.IsUnavailable(exception)) { throw new PhoneUnavailableException("The Windows USB session stopped responding. Unlock or reconnect the phone if session recovery cannot reopen it. Verified copies are preserved.", exception); }
    }
    /// <summary>Streams one physical file to hash without asking Windows to materialize it.</summary>
    public Task<Fingerprint> FingerprintAsync(string path, CancellationToken ct) => FingerprintWithProgressAsync(path, null, ct);
    /// <summary>Streams and hashes one scanned file in fixed-size chunks, reporting progress.</summary>
    public Task<Fingerprint> FingerprintWithProgressAsync(string path, IProgress<StorageProgress>? progress, CancellationToken ct) => Protect(async () =>
    {
        var before = await CheckedAsync(path, ct);
        progress?.Report(new(0, before.Size));
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var stream = await current.OpenReadAsync(path, ct))
        {
            var buffer = new byte[1024 * 1024]; long count = 0; int read;
            // Reading more bytes than scanned fails before the extra bytes are hashed; checked
            // guards the running total against overflow.
            while ((read = await stream.ReadAsync(buffer, ct)) != 0) { count = checked(count + read); if (count > before.Size) throw new IOException("The source grew during verification. Source retained."); hash.AppendData(buffer, 0, read); progress?.Report(new(count, before.Size)); }
            if (count != before.Size) throw new IOException("The phone returned an incomplete media stream. Source retained.");
        }
        // The second live check catches a change of ID, size or date while the stream was read.
        if (!SameMetadata(before, await CheckedAsync(path, ct))) throw new IOException("The source changed during verification. Source retained.");
        // The scanned size and date, not the live ones, go into the fingerprint; they are equal
        // here after the check above.
        return new Fingerprint(before.Size, before.Modified ?? DateTimeOffset.UnixEpoch, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    });
    /// <summary>Streams a verified source to a new local file without retaining whole media in memory.</summary>
    public Task CopyAsync(string path, string destination, CancellationToken ct) => CopyWithProgressAsync(path, destination, null, ct);
    /// <summary>Copies a scanned source with progress; a source change or short read fails the copy.</summary>
    public Task CopyWithProgressAsync(string path, string destination, IProgress<StorageProgress>? progress, CancellationToken ct) => Protect(async () =>
    {
        var before = await CheckedAsync(path, ct);
        progress?.Report(new(0, before.Size));
        // CreateNew throws if the destination already exists, so no local file is overwritten.
        await using (var input = await current.OpenReadAsync(path, ct))
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
        {
            var buffer = new byte[1024 * 1024]; int read;
            // The output length serves as the byte count, so the destination can never exceed the
            // scanned size.
            while ((read = await input.ReadAsync(buffer, ct)) != 0) { if (output.Length + read > before.Size) throw new IOException("The source grew during copying. Source retained."); await output.WriteAsync(buffer.AsMemory(0, read), ct); progress?.Report(new(output.Length, before.Size)); }
            if (output.Length != before.Size) throw new IOException("The phone returned an incomplete copy. Source retained.");
        }
        if (!SameMetadata(before, await CheckedAsync(path, ct))) throw new IOException("The source changed during copying. Source retained.");
        // Protect needs a result type; the bool is discarded by the non-generic Task return.
        return true;
    });
    /// <summary>Re-fingerprints the current source, requires its exact identity, then removes only that object.</summary>
    public Task RemoveVerifiedAsync(string path, Fingerprint expected, CancellationToken ct) => RemoveWithProgressAsync(path, expected, null, ct);
    /// <summary>Hashes immediately before deletion so a file changed after proof remains on the phone.</summary>
    public async Task RemoveWithProgressAsync(string path, Fingerprint expected, IProgress<StorageProgress>? progress, CancellationToken ct)
    {
        if (!Device.AllowsCleanup) throw new NotSupportedException("Cleanup is available only for Android shared media. Apple imports keep originals on the device and in iCloud.");
        // The fresh fingerprint must equal the expected one in size, date and hash, so a file
        // edited after it was copied stays on the phone.
        if (await FingerprintWithProgressAsync(path, progress, ct) != expected) throw new IOException("The source changed before removal. Source retained.");
        // The object is looked up once more to take the ID that will be passed to the delete.
        var source = await CheckedAsync(path, ct);
        // Last cancellation point before the irreversible delete.
        ct.ThrowIfCancellationRequested();
        await current.DeleteFileAsync(path, source.ObjectId, ct);
    }
}
