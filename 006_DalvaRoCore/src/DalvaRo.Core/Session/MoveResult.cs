using System.Collections.Generic;

namespace DalvaRo.Core;

/// <summary>Outcome of an archive run.</summary>
public record MoveResult(
    MoveOutcome Outcome,
    ArchiveSession? Session,
    ScanResult Remaining,
    IReadOnlyList<string> Warnings);
