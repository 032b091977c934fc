/*
 * Holds an archive run's outcome, session, optional remaining scan and warnings, with Warnings
 * never null because a missing list becomes empty.
 */
using System.Collections.Generic;

namespace DalvaRo.Core;

/// <summary>Outcome of an archive run.</summary>
public record MoveResult(
    MoveOutcome Outcome,
    ArchiveSession? Session,
    ScanResult? Remaining = null,
    IReadOnlyList<string>? warnings = null)
{
    public IReadOnlyList<string> Warnings { get; init; } = warnings ?? [];
    /// <summary>
    /// Taking the parameter's name keeps the compiler from generating a public lowercase property;
    /// it reads back Warnings.
    /// </summary>
    private IReadOnlyList<string>? warnings => Warnings;
}
