namespace DalvaRo.Core;

/// <summary>How a move, continue or retry ended.</summary>
public enum MoveOutcome
{
    Success, PhoneCleared = Success,
    Empty, AlreadySpaceEfficient = Empty,
    CopyComplete, Completed = CopyComplete,
    Cancelled, Canceled = Cancelled, Stopped = Cancelled,
    Incomplete, ArchiveIncomplete = Incomplete, CompletedWithFailures = Incomplete,
    RescanRequired, ScanIncomplete = RescanRequired,
    RemovalUncertain, PartialCleanup = RemovalUncertain
}

/// <summary>Stage of a move. TransferViewModel.ColorFor lights its scan, archive, clean and finish
/// steps for phases at or beyond Discover, Archive, Cleanup and Finish.</summary>
public enum MovePhase
{
    Restore = -1,
    Discover = 0,
    Archive = 1,
    Verify = 2, Validate = Verify,
    Cleanup = 3, Clean = Cleanup,
    Finish = 4
}
