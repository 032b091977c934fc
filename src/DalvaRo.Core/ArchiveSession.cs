using System.Text.Json.Serialization;

namespace DalvaRo.Core;

/// <summary>What to do with one reviewed file (MediaRow casts the index of its three decisions).</summary>
public enum MediaAction
{
    Copy, CopyAndKeep = Copy,
    Remove, MoveAfterCopy = Remove,
    Ignore, LeaveOnPhone = Ignore
}

/// <summary>Why a session was started: copies only, or a move that removes originals after verification.</summary>
public enum ArchiveIntent { ArchiveOnly, MoveAll, Transfer = MoveAll }

/// <summary>Progress of one file through copy, verification and cleanup.</summary>
public enum EntryState
{
    Pending,
    Verified, Copied = Verified, Archived = Verified, VerifiedLocal = Verified, AlreadyPresent = Verified,
    Failed, Unverified = Failed, Missing = Failed,
    Removing, RemovalApproved = Removing, CleanupReady = Removing,
    Removed, SourceRemoved = Removed, RemovedVerified = Removed,
    CleanupFailed, SourceCleanupFailed = CleanupFailed, RemovalFailed = CleanupFailed, NeedsReview = CleanupFailed,
    RemovalUnconfirmed, RemovalUnverified = RemovalUnconfirmed,
    Skipped
}

/// <summary>One file chosen for a session and what to do with it.</summary>
public sealed record TransferChoice(MediaFile File, MediaAction Action);

/// <summary>One file of a saved archive session.</summary>
public sealed class ArchiveEntry
{
    public MediaFile File { get; set; } = null!;
    public MediaAction Action { get; set; }
    public EntryState State { get; set; } = EntryState.Pending;
    public string? Error { get; set; }
    public string? LocalPath { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>True when a saved copy can no longer stand in for the phone file.</summary>
    public bool RequiresCopy { get; set; }
    [JsonIgnore] public string DevicePath => File.RemotePath;
}

/// <summary>An archive run, saved as JSON under the archive folder's manifests.</summary>
public sealed class ArchiveSession
{
    public string Id { get; set; } = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public PhoneDevice Device { get; set; } = null!;
    public string ArchiveRoot { get; set; } = "";
    public ArchiveIntent Intent { get; set; }
    public string Status { get; set; } = "";
    public List<ArchiveEntry> Entries { get; set; } = [];
    [JsonIgnore] public string ManifestPath => Path.Combine(ArchiveRoot, ".zalderen-sync", "manifests", Id + ".json");
    /// <summary>Verified copies whose originals were chosen for removal.</summary>
    [JsonIgnore] public IEnumerable<ArchiveEntry> CleanupCandidates =>
        Entries.Where(e => e.Action == MediaAction.Remove && e.State == EntryState.Verified);
}
