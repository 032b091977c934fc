namespace DalvaRo.Core;

/// <summary>Cumulative progress of an archive run, for the UI.</summary>
/// <param name="Percent">0..1 for the current phase.</param>
/// <param name="Total">Files in the session (set once detected).</param>
/// <param name="Verified">Files copied and timestamp-verified.</param>
/// <param name="Removed">Originals freed by delete/rename.</param>
/// <param name="Failed">Items that could not be read or moved.</param>
/// <param name="Processed">Entries the planning scan has gone through so far.</param>
/// <param name="Reused">Entries that matched an existing archive and were
/// reused.</param>
/// <param name="Resuming">True when an unfinished run is being carried on.</param>
public record MoveProgress(
    MovePhase Phase,
    double Percent,
    string Message,
    int Total,
    int Verified,
    int Removed,
    long ArchivedBytes,
    long FreedBytes,
    FileActivity? Activity = null,
    int Failed = 0,
    int Processed = 0,
    int Reused = 0,
    bool Resuming = false);
