/*
 * Drives a transfer progress screen from progress snapshots. Start, StartResume, StartArchive or
 * Restore resets the state. Update, ScanActivity and Finalizing replace the stored MoveProgress
 * snapshot and stamp lastActivity. Finish or Fail turns a MoveResult or a message into the final
 * title, description, counts and Issues list. Almost every displayed property is computed on read
 * from snapshot, the flags and ReportSession, so the state-changing methods end by passing every
 * computed name to Raise. Tick re-raises only the time-dependent names, so Elapsed and Waiting
 * advance without new progress. Each success announcement bumps completionSequence and is handed
 * out once through TryConsumeCompletion.
 */
using DalvaRo.Core;

namespace DalvaRo.Desktop;

public sealed class TransferViewModel : Observable
{
    /// <summary>
    /// Every timestamp and the Elapsed, Waiting and ActivityStatus calculations read this clock, so
    /// an injected TimeProvider controls them all.
    /// </summary>
    private readonly TimeProvider time;
    private SamsungFormFactor formFactor;
    /// <summary>
    /// Latest progress report. Update replaces it wholesale, and Start, StartResume, ScanActivity,
    /// Finalizing, Finish and Fail rewrite it.
    /// </summary>
    private MoveProgress snapshot;
    private MoveOutcome? outcome;
    private bool running;
    private bool stopping;
    private bool retry;
    private bool connectionLost;
    private bool showSuccess;
    /// <summary>
    /// Grows by one for each announced success. announcedCompletion remembers the last value
    /// TryConsumeCompletion handed out, so each success is reported once.
    /// </summary>
    private int completionSequence;
    private int announcedCompletion;
    /// <summary>
    /// started and ended bound Elapsed, lastActivity drives Waiting, and stepStarted marks when the
    /// current file step began, for the speed estimate.
    /// </summary>
    private DateTimeOffset started, ended, lastActivity, stepStarted;
    /// <summary>
    /// Holds the "name|step" key of the file step being timed. Start empties it so the first
    /// activity always begins a fresh measurement.
    /// </summary>
    private string stepIdentity = "";
    private double bytesPerSecond;
    public TransferViewModel(TimeProvider? time)
    {
        // A null provider falls back to the system clock.
        this.time = time ?? TimeProvider.System;
        // Gives the computed properties a Discover snapshot at zero percent to read before any
        // Start.
        snapshot = new(MovePhase.Discover, 0, "", 0, 0, 0, 0, 0);
    }
    public bool ShowSuccess => showSuccess;
    public int CompletionSequence => completionSequence;
    /// <summary>
    /// Returns true at most once per increment. If completionSequence goes from 0 to 1, the first
    /// call returns true and stores 1, and the next returns false. It also returns false once
    /// ShowSuccess has been cleared.
    /// </summary>
    public bool TryConsumeCompletion()
    {
        if (!ShowSuccess || completionSequence <= announcedCompletion) return false;
        announcedCompletion = completionSequence;
        return true;
    }
    private string awakeStatus = "";
    public string AwakeStatus { get => awakeStatus; private set => Set(ref awakeStatus, value); }
    public void SetAwakeStatus(string value) => AwakeStatus = value;
    /// <summary>
    /// Previous session kept so CancelBeforeResult and Fail can still show a report when no result
    /// arrives.
    /// </summary>
    private ArchiveSession? retrySource;
    public void SetRetrySource(ArchiveSession? value) => retrySource = value;
    /// <summary>
    /// Session behind the final report. Start clears it, so while running Failed and Pending fall
    /// back to snapshot figures.
    /// </summary>
    public ArchiveSession? ReportSession { get; private set; }
    public System.Collections.ObjectModel.ObservableCollection<TransferIssue> Issues { get; } = new();
    private string title = "";
    private string description = "";
    public bool Running { get => running; private set { Set(ref running, value); RaiseAll(); } }
    public bool Finished => !Running;
    /// <summary>
    /// Also requires the Windows client-area animation setting, so animation stays off when the
    /// system disables it.
    /// </summary>
    public bool Animate => Running && !stopping && !Waiting && !Recovering && System.Windows.SystemParameters.ClientAreaAnimation;
    public bool CanStop => Running && !stopping;
    /// <summary>
    /// Recovery is detected by text alone: an ordinal, case-sensitive prefix on either the current
    /// activity step or the snapshot message.
    /// </summary>
    public bool Recovering => Running && (snapshot.Activity?.Step.StartsWith(
        "Recovering USB connection", StringComparison.Ordinal) == true ||
        snapshot.Message.StartsWith("Recovering USB connection",
        StringComparison.Ordinal));
    public string StopLabel => stopping ? "Stopping safely…" : "Stop safely";
    public bool IsDiscovering => Running && snapshot.Phase == MovePhase.Discover;
    public bool IsResuming => Running && snapshot.Resuming;
    /// <summary>
    /// The remaining count is clamped at zero. With Total 100 and Verified 30 it reads "70 left to
    /// copy".
    /// </summary>
    public string ResumeSummary => $"{snapshot.Reused:N0} saved copies carried forward · {Math.Max(0, snapshot.Total - snapshot.Verified):N0} left to copy";
    /// <summary>
    /// Also true in Cleanup once the percent reaches 98, so ScanActivity messages are accepted then
    /// too.
    /// </summary>
    public bool IsScanning => Running && (snapshot.Phase == MovePhase.Discover || (snapshot.Phase == MovePhase.Cleanup && snapshot.Percent >= 98));
    /// <summary>
    /// Phase captured by Finish before the snapshot becomes Finish. ColorFor reads it after running
    /// stops.
    /// </summary>
    private MovePhase lastPhase = MovePhase.Discover;
    /// <summary>
    /// A null report yields false. Otherwise it needs at least one pending or failed entry.
    /// </summary>
    public bool CanRetry => Finished && ReportSession?.Entries.Any(e => e.State is EntryState.Pending or EntryState.Failed) == true;
    /// <summary>
    /// Only for Transfer sessions: an empty entry list qualifies, otherwise at least one entry must
    /// be not yet removed.
    /// </summary>
    public bool CanContinue => Finished && ReportSession?.Intent == ArchiveIntent.Transfer && (ReportSession.Entries.Count == 0 || ReportSession.Entries.Any(e => e.State != EntryState.Removed));
    public bool HasIssues => Issues.Count > 0;
    /// <summary>
    /// Once finished, any outcome other than success, empty or copy-complete counts as a problem.
    /// </summary>
    public bool HasProblems => Finished && outcome is not (MoveOutcome.Success or MoveOutcome.Empty or MoveOutcome.CopyComplete);
    public string ResultColor => HasProblems ? "#E8BC7B" : "#96DBC0";
    /// <summary>
    /// Precedence: warning colour for waiting, stopping or recovering, then the running colour,
    /// then the result colour.
    /// </summary>
    public string StateColor => Waiting || stopping || Recovering ? "#E8BC7B" : Running ? "#A9CFFD" : ResultColor;
    public string ResultGlyph => HasProblems ? "!" : "✓";
    /// <summary>
    /// Only Tablet gets the wider tablet art. Every other form factor, Unknown included, uses the
    /// phone.
    /// </summary>
    public double DeviceWidth => formFactor == SamsungFormFactor.Tablet ? 90 : 61;
    public string DeviceArtwork => formFactor == SamsungFormFactor.Tablet ? "/DalvaRo;component/Assets/Devices/tablet-studio.png" : "/DalvaRo;component/Assets/Devices/phone-studio.png";
    public double Percent => snapshot.Percent;
    /// <summary>
    /// Shows the result glyph once finished. While running it shows the percent rounded to a whole
    /// number.
    /// </summary>
    public string PercentLabel => !Running ? ResultGlyph : $"{snapshot.Percent:0}%";
    /// <summary>
    /// While recovery is detected this overrides the stored text. The stored title returns as soon
    /// as the prefix stops matching.
    /// </summary>
    public string Title { get => Recovering ? "Reconnecting your device." : title; private set => title = value; }
    public string Description { get => Recovering ? "Reopening the USB connection and checking your media. Saved progress stays intact." : description; private set => description = value; }
    public string CurrentFile => Running ? snapshot.Activity?.Name ?? snapshot.Message : "No work is running. " + ResultSummary;
    public string CurrentStep => snapshot.Activity?.Step ?? snapshot.Message;
    /// <summary>
    /// Zero when there is no activity or its total is zero, which avoids dividing by zero. 25 of
    /// 100 bytes gives 25.
    /// </summary>
    public double FilePercent => snapshot.Activity is { TotalBytes: > 0 } a ? 100.0 * a.Bytes / a.TotalBytes : 0;
    public string FileBytes => snapshot.Activity is { } a
        ? MediaTypes.SizeLabel(a.Bytes) + " / " + MediaTypes.SizeLabel(a.TotalBytes)
        : snapshot.Phase == MovePhase.Restore ? "Checking saved copies on this PC" : "Waiting for device inventory";
    /// <summary>
    /// In Verify and Cleanup it counts Processed alone; in other phases it takes the larger of
    /// Processed and Verified, so carried-forward copies count. It adds one for the file in hand
    /// and caps at Total: Processed 3, Verified 10, Total 10 in Archive gives "File 10 of 10".
    /// </summary>
    public string FileCounter => snapshot.Total > 0
        ? $"File {Math.Min((snapshot.Phase is MovePhase.Verify or MovePhase.Cleanup ? snapshot.Processed : Math.Max(snapshot.Processed, snapshot.Verified)) + 1, snapshot.Total):N0} of {snapshot.Total:N0}"
        : "Finding accessible photos and videos";
    /// <summary>
    /// Recovery wins over waiting, and waiting wins over the measured rate. A zero rate shows the
    /// measuring text.
    /// </summary>
    public string Speed
    {
        get
        {
            if (Recovering) return "Copying paused · recovering USB";
            if (Waiting) return "0 B/s · waiting";
            return bytesPerSecond > 0
                ? MediaTypes.SizeLabel((long)bytesPerSecond) + "/s"
                : "Measuring transfer speed…";
        }
    }
    /// <summary>
    /// Live while running, frozen at ended minus started afterwards. The hh format shows the
    /// TimeSpan hours component, so whole days are not shown.
    /// </summary>
    public string Elapsed => "Elapsed " + ((Running ? time.GetUtcNow() - started : ended - started).ToString(@"hh\:mm\:ss"));
    /// <summary>
    /// Turns true once 12 seconds pass with no Start, Update, ScanActivity or Finalizing: last
    /// activity at t, now t+12s, waiting.
    /// </summary>
    public bool Waiting => Running && !stopping && (time.GetUtcNow() - lastActivity).TotalSeconds >= 12;
    public string ActivityStatus => stopping
        ? "Stopping safely · waiting for the current device request to return"
        : Recovering
            ? "Reopening the same phone and refreshing its inventory · saved progress kept"
        : Waiting
            ? $"No data for {(int)(time.GetUtcNow() - lastActivity).TotalSeconds}s · unlock the phone and check USB"
            : $"Active · last activity {Math.Max(0, (int)(time.GetUtcNow() - lastActivity).TotalSeconds)}s ago";
    /// <summary>
    /// Checked in order while running: stopping, recovering, waiting, resuming. After the run,
    /// cancellation beats a lost connection, which beats problems.
    /// </summary>
    public string StateLabel => Running
        ? stopping ? "STOPPING SAFELY" : Recovering ? "RECOVERING USB CONNECTION" : Waiting ? "WAITING FOR PHONE" : IsResuming ? "CONTINUING SAVED TRANSFER" : "TRANSFER RUNNING"
        : outcome == MoveOutcome.Cancelled ? "STOPPED" : connectionLost ? "DISCONNECTED · STOPPED" : HasProblems ? "FINISHED WITH ERRORS" : "FINISHED";
    public string Total => snapshot.Total.ToString("N0");
    public string Verified => snapshot.Verified.ToString("N0");
    /// <summary>
    /// Failed and Unverified entries from the report. Without a report it uses the snapshot count.
    /// </summary>
    public string Failed => (ReportSession?.Entries.Count(e => e.State is EntryState.Failed or EntryState.Unverified) ?? snapshot.Failed).ToString("N0");
    /// <summary>
    /// With no report, while running it is Total minus the larger of Processed and Verified,
    /// clamped at zero (Total 50, Processed 20, Verified 30 gives 20). It is 0 once finished.
    /// </summary>
    public string Pending => (ReportSession?.Entries.Count(e => e.State == EntryState.Pending) ?? (Running ? Math.Max(0, snapshot.Total - Math.Max(snapshot.Processed, snapshot.Verified)) : 0)).ToString("N0");
    public string Removed => snapshot.Removed.ToString("N0");
    public string Saved => MediaTypes.SizeLabel(snapshot.ArchivedBytes);
    public string Freed => MediaTypes.SizeLabel(snapshot.FreedBytes);
    public string ResultSummary => $"{Verified} verified · {Failed} failed · {Pending} not attempted · {Removed} removed";
    /// <summary>
    /// Top three reasons by frequency, e.g. "4 × Phone unavailable…". Because OrderByDescending is
    /// stable, tied reasons keep the order in which they first appear.
    /// </summary>
    public string ErrorSummary => string.Join("  ·  ", Issues.GroupBy(i => i.Reason).OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Count():N0} × {g.Key}"));
    public string StageLabel => !Running ? "NO WORK IS RUNNING" : snapshot.Phase switch {
        MovePhase.Restore => "RESTORING SAVED PROGRESS",
        MovePhase.Discover => IsResuming ? "CHECKING UNFINISHED WORK" : "DISCOVERING YOUR MEDIA",
        MovePhase.Archive => IsResuming ? "COPYING REMAINING MEDIA"
            : retry ? "RETRYING COPIES · ORIGINALS WILL BE KEPT" : "COPYING & VERIFYING",
        MovePhase.Verify => "RECHECKING SAVED ORIGINALS · CLEANUP HAS NOT STARTED",
        MovePhase.Cleanup => "VERIFYING & CLEANING YOUR DEVICE",
        _ => "TRANSFER REPORT",
    };
    public string ConnectionLabel { get; private set; } = "";
    public string ScanColor => ColorFor(MovePhase.Discover);
    public string ArchiveColor => ColorFor(MovePhase.Archive);
    public string CleanColor => ColorFor(MovePhase.Cleanup);
    public string FinishColor => ColorFor(MovePhase.Finish);
    /// <summary>
    /// Compares MovePhase values, so the declared order of the enum decides which steps light up.
    /// After the run it uses the phase captured at Finish.
    /// </summary>
    private string ColorFor(MovePhase step) => (Running ? snapshot.Phase : lastPhase) >= step ? "#A9C7FF" : "#71839F";

    /// <summary>
    /// Resets every per-run field. copiesOnly switches to retry mode, which changes the title, the
    /// description and the Archive stage label.
    /// </summary>
    public void Start(SamsungFormFactor form = SamsungFormFactor.Unknown, bool copiesOnly = false)
    {
        // retrySource is cleared here, so callers that need it, like StartResume, must set it
        // after calling Start.
        formFactor = form; retry = copiesOnly; stopping = false; connectionLost = false; showSuccess = false; outcome = null; ReportSession = null; retrySource = null;
        Issues.Clear(); AwakeStatus = "Checking phone keep-awake protection…";
        // ended equals started until Finish or Fail sets it.
        started = lastActivity = time.GetUtcNow(); ended = started; bytesPerSecond = 0; stepIdentity = "";
        snapshot = new(MovePhase.Discover, 0, "Finding every accessible photo and video…", 0, 0, 0, 0, 0, null);
        Title = copiesOnly ? "Retrying your copies." : "Moving your media.";
        Description = copiesOnly ? "Only failed or unattempted copies will be retried. Originals will stay on the phone." : "Copying and checking every file before device cleanup.";
        ConnectionLabel = "LOCAL USB TRANSFER";
        Running = true; RaiseAll();
    }
    public void Update(MoveProgress progress)
    {
        // Ignored when not running or after Finalizing moved the phase to Finish, so late progress
        // cannot overwrite the closing state.
        if (!Running || snapshot.Phase == MovePhase.Finish) return;
        snapshot = progress; lastActivity = time.GetUtcNow();
        if (progress.Activity is { } file)
        {
            // Speed is measured per file step. A new "name|step" key restarts the clock and zeroes
            // the rate.
            string identity = file.Name + "|" + file.Step;
            if (identity != stepIdentity)
            {
                stepIdentity = identity;
                stepStarted = lastActivity;
                bytesPerSecond = 0;
            }
            double elapsed = (lastActivity - stepStarted).TotalSeconds;
            // Waits a quarter second before dividing, to avoid wild figures from tiny intervals.
            // 5,000,000 bytes after 2 s gives 2,500,000 B/s. Updates without an activity leave the
            // rate unchanged.
            if (elapsed >= .25) bytesPerSecond = file.Bytes / elapsed;
        }
        RaiseAll();
    }

    public void StartResume(ArchiveSession previous)
    {
        // Start clears retrySource, so the previous session is attached afterwards.
        Start(previous.Device.FormFactor);
        SetRetrySource(previous);
        var verified = previous.Entries.Where(ArchiveCheckpoint.HasVerifiedCopy).ToList();
        // Progress starts at 5 + 72 × verified/entries: 40 of 100 verified gives 33.8. An empty
        // session gives 0.
        snapshot = new MoveProgress(MovePhase.Restore,
            previous.Entries.Count == 0 ? 0 : 5 + 72.0 * verified.Count / previous.Entries.Count,
            "Reconnecting to continue your saved transfer…", previous.Entries.Count,
            verified.Count, previous.Entries.Count(e => e.State == EntryState.Removed), verified.Sum(e => e.File.Size),
            previous.Entries.Where(e => e.State == EntryState.Removed).Sum(e => e.File.Size),
            null, 0, verified.Count, verified.Count, true);
        Title = "Continuing your transfer.";
        Description = "Your saved copies are carried forward. Only unfinished media needs copying; every removal still requires a fresh verification.";
        RaiseAll();
    }
    public void StartArchive(SamsungFormFactor form)
    {
        // Passing true gives the copy-only reset. Clearing retry afterwards keeps StageLabel off
        // the retry wording, and the archive title replaces the retry one.
        Start(form, true);
        retry = false;
        Title = "Creating your archive.";
        Description = "Copying and verifying your chosen files. Originals remain on the phone.";
        RaiseAll();
    }
    public void ScanActivity(string message)
    {
        // Only accepted while IsScanning. Each accepted message counts as activity, which resets
        // the Waiting timer.
        if (!IsScanning) return;
        snapshot = snapshot with { Message = message };
        lastActivity = time.GetUtcNow(); RaiseAll();
    }
    public void Finalizing()
    {
        if (!Running) return;
        // Moving to Finish makes Update ignore further progress. Clearing the activity switches
        // the file text back to the message.
        snapshot = snapshot with { Phase = MovePhase.Finish, Message = "Restoring phone screen setting…", Activity = null };
        lastActivity = time.GetUtcNow(); RaiseAll();
    }
    public void Tick()
    {
        if (!Running) return;
        // Only the time-dependent names are raised, so a periodic tick stays cheap compared with
        // RaiseAll.
        foreach (string name in new[] { "Elapsed", "Waiting", "ActivityStatus", "StateLabel", "StateColor", "Speed", "Animate" })
            Raise(name);
    }
    /// <summary>
    /// Only sets the flag: Running stays true until Finish or Fail arrives.
    /// </summary>
    public void RequestStop() { if (!Running) return; stopping = true; RaiseAll(); }
    public void CancelBeforeResult()
    {
        if (!Running) return;
        // Reports the retry source, if any, as the session. A Cancelled outcome can never satisfy
        // the success test, so nothing is announced.
        Finish(new MoveResult(MoveOutcome.Cancelled, retrySource, null, []), announceSuccess: true);
    }

    public void Finish(MoveResult result, bool announceSuccess = true)
    {
        // Success needs a non-empty session with every entry holding a verified copy. Then either
        // the outcome is Success with every entry removed and a complete final scan of zero files,
        // or it is CopyComplete with every entry archived.
        bool successful = result.Session is { Entries.Count: > 0 } completed
            && completed.Entries.All(ArchiveCheckpoint.HasVerifiedCopy)
            && ((result.Outcome == MoveOutcome.Success
                && completed.Entries.All(e => e.State == EntryState.Removed)
                && result.Remaining is { IsComplete: true, Files.Count: 0 })
                || (result.Outcome == MoveOutcome.CopyComplete
                    && completed.Entries.All(e => e.State == EntryState.Archived)));
        // Announces only while running. A failed or suppressed result clears the flag, but a
        // success arriving after the run keeps the previous flag.
        if (announceSuccess && Running && successful)
        {
            showSuccess = true;
            completionSequence++;
        }
        else if (!successful || !announceSuccess) showSuccess = false;
        // Captured before the snapshot is overwritten with Finish.
        lastPhase = snapshot.Phase;
        outcome = result.Outcome;
        ReportSession = result.Session;
        ended = time.GetUtcNow();
        var entries = result.Session?.Entries;
        // Here an entry counts as saved when it has both a hash and a local path.
        var verified = entries?.Where(e => e.Sha256 != null && e.LocalPath != null).ToList();
        var removed = entries?.Where(e => e.State == EntryState.Removed).ToList();
        bool dataProcessed
            = result.Outcome is MoveOutcome.Success or MoveOutcome.Empty or MoveOutcome.CopyComplete;
        // Outcomes that processed data show 100 percent; others keep the last percent. A null
        // session keeps the snapshot's counts.
        snapshot = new MoveProgress(MovePhase.Finish, dataProcessed ? 100 : snapshot.Percent, "Finished",
            entries?.Count ?? snapshot.Total, verified?.Count ?? snapshot.Verified,
            removed?.Count ?? snapshot.Removed,
            verified?.Sum(e => e.File.Size) ?? snapshot.ArchivedBytes,
            removed?.Sum(e => e.File.Size) ?? snapshot.FreedBytes, null);
        // Rebuilt from scratch with one issue per entry in any of the five unresolved states, so
        // issues from an earlier run never linger.
        Issues.Clear();
        if (entries != null)
            foreach (var e in entries.Where(e => e.State is EntryState.Pending or EntryState.Failed or
                EntryState.Unverified or EntryState.RemovalFailed or EntryState.RemovalUnverified))
                Issues.Add(new(e.File.Name, FriendlyError(e), e.Error ?? "Not attempted after the operation stopped."));
        // A lost connection is inferred from a "Connection lost" status prefix or from that error
        // code appearing in any entry's error.
        bool lostConnection = (result.Session?.Status.StartsWith("Connection lost",
            StringComparison.Ordinal) == true) ||
            (entries?.Any(e => e.Error?.Contains("0x80070141",
                StringComparison.OrdinalIgnoreCase) == true) == true);
        // Tested separately because, combined with a lost connection, it selects the USB-session
        // title and description.
        bool usbSessionFailure = entries?.Any(e => e.Error?.Contains(
            "0x8007050b", StringComparison.OrdinalIgnoreCase) == true ||
            e.Error?.Contains("0x802a0006", StringComparison.OrdinalIgnoreCase) == true ||
            e.Error?.Contains("Windows USB", StringComparison.OrdinalIgnoreCase) == true) == true;
        connectionLost = lostConnection;
        Title = result.Outcome switch
        {
            MoveOutcome.Success => "Transfer complete.",
            MoveOutcome.Empty => "Your device is already clear.",
            MoveOutcome.CopyComplete => "Copies verified. Originals kept.",
            MoveOutcome.Cancelled => "Stopped, as requested.",
            _ => lostConnection ? "Connection lost. Transfer stopped."
                            : "Finished with errors.",
        };
        // Replaces the lost-connection title when the failure also matched a USB-session error,
        // unless the run was cancelled.
        if (lostConnection && usbSessionFailure && result.Outcome != MoveOutcome.Cancelled)
            Title = "USB session failed. Transfer stopped.";
        // The when guards are checked before the plain cases, so Incomplete with a lost connection
        // gets the reconnect text.
        Description = result.Outcome switch {
            MoveOutcome.Success =>
                "All discovered media was archived and removed. The final scan found no accessible photos or videos.",
            MoveOutcome.Empty => "No accessible photos or videos were found to move.",
            MoveOutcome.CopyComplete =>
                "Your files were copied and verified. The originals remain on your device.",
            MoveOutcome.Cancelled =>
                "The operation is no longer running. Completed work is saved; check any unconfirmed removals.",
            MoveOutcome.Incomplete when lostConnection => usbSessionFailure
                ? "Windows stopped providing USB data. Reconnect the phone to reopen the session. Saved copies are safe; cleanup did not start."
                : "Unlock your phone and reconnect USB. Verified copies are safe; automatic cleanup did not start.",
            MoveOutcome.Incomplete =>
                "Some copies failed verification. Automatic cleanup did not start; all originals were kept.",
            MoveOutcome.RescanRequired =>
                "Scan coverage was incomplete. Automatic cleanup did not start; originals were kept.",
            MoveOutcome.RemovalUncertain when lostConnection =>
                "The phone disconnected during cleanup. Some removals may be unconfirmed. Reconnect to rescan and continue; archives remain safe on your PC.",
            _ => "The operation has finished. Check the file results below before trying again.",
        };
        Running = false;
        RaiseAll();
    }

    /// <summary>
    /// Rebuilds a finished report from a saved session without announcing success, then replaces
    /// the connection and keep-awake labels.
    /// </summary>
    public void Restore(ArchiveSession session)
    {
        Start(session.Device.FormFactor);
        // Holds when every entry is Removed or Archived: 3 removed and 2 archived gives
        // CopyComplete. One pending entry gives Incomplete, or Cancelled if the status mentions
        // cancel.
        bool completeVerifiedCopy = session.Entries.Count > 0
            && session.Entries.All(e => e.State is EntryState.Removed or EntryState.Archived);
        bool cancelled = !completeVerifiedCopy
            && session.Status.Contains("cancel", StringComparison.OrdinalIgnoreCase);
        Finish(new MoveResult(cancelled ? MoveOutcome.Cancelled
            : completeVerifiedCopy ? MoveOutcome.CopyComplete : MoveOutcome.Incomplete,
            session, null, []), announceSuccess: false);
        // Overrides the CopyComplete title and text set by Finish.
        if (completeVerifiedCopy)
        {
            Title = "Saved transfer report.";
            Description = "Every recorded copy verified. Removal counts describe this saved transfer; reconnect to refresh the current phone inventory.";
        }
        ConnectionLabel = "SAVED TRANSFER REPORT";
        AwakeStatus = "Saved report. Keep-awake protection will be checked before resuming.";
        RaiseAll();
    }

    public void Fail(string message, ArchiveSession? latest = null, bool unavailable = false)
    {
        if (latest != null)
        {
            // RemovalUncertain never passes the success test, so this path never announces. The
            // text set by Finish is then replaced with the checkpoint message.
            Finish(new MoveResult(MoveOutcome.RemovalUncertain, latest, null, [message]));
            Title = "Transfer stopped. Checkpoint needs attention.";
            Description = message;
            Issues.Add(new("Checkpoint", message, message));
            RaiseAll();
            return;
        }
        // This branch skips Finish, so snapshot phase, percent and lastPhase keep their last
        // running values.
        showSuccess = false;
        ended = time.GetUtcNow(); outcome = MoveOutcome.Incomplete;
        Title = "Operation stopped."; Description = message;
        // Marked lost when the caller says unavailable or the message carries one of two phrases,
        // compared case-insensitively.
        connectionLost = unavailable || message.Contains("phone stopped providing", StringComparison.OrdinalIgnoreCase)
            || message.Contains("device unreachable", StringComparison.OrdinalIgnoreCase);
        if (connectionLost) Title = "Connection lost. Transfer stopped.";
        // With no report yet, the retry source becomes the report, and totals and saved bytes are
        // recounted from its entries.
        if (ReportSession is null && retrySource is { } checkpoint)
        {
            ReportSession = checkpoint;
            var archived = checkpoint.Entries.Where(e => e.Sha256 != null && e.LocalPath != null).ToList();
            snapshot = snapshot with { Total = checkpoint.Entries.Count, Verified = archived.Count,
                ArchivedBytes = archived.Sum(e => e.File.Size) };
        }
        Issues.Clear(); Issues.Add(new("Operation", message, message));
        Running = false; RaiseAll();
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins, so a message containing several codes
    /// takes the earliest rule.
    /// </summary>
    private static string FriendlyError(ArchiveEntry entry)
    {
        if (entry.State == EntryState.Pending)
            return "Not attempted after the transfer stopped";
        if (entry.State is EntryState.RemovalFailed or EntryState.RemovalUnverified)
            return "Removal uncertain — check the phone";
        // A null error becomes the default text, which matches no rule below and is returned as
        // is.
        string raw = entry.Error ?? "Copy could not be verified";
        if (raw.Contains("0x8007050b", StringComparison.OrdinalIgnoreCase))
            return "Windows USB driver stopped — reconnect to recover";
        if (raw.Contains("0x802a0006", StringComparison.OrdinalIgnoreCase))
            return "Windows USB session hung — recovery required";
        if (raw.Contains("Windows USB", StringComparison.OrdinalIgnoreCase))
            return "USB session could not recover — reconnect to continue";
        if (raw.Contains("0x80070141", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("phone stopped providing", StringComparison.OrdinalIgnoreCase))
            return "Phone unavailable — unlock and reconnect USB";
        if (raw.Contains("0x800710d2", StringComparison.OrdinalIgnoreCase))
            return "File unavailable — rescan the phone";
        if (raw.Contains("0x80004005", StringComparison.OrdinalIgnoreCase))
            return "Phone could not provide the file — unlock or reconnect USB";
        if (raw.Contains("incomplete", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("grew", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("changed", StringComparison.OrdinalIgnoreCase))
            return "File changed or returned incomplete data";
        // Unmatched messages are cut to 180 characters plus an ellipsis.
        return raw.Length <= 180 ? raw : raw[..180] + "…";
    }

    /// <summary>
    /// Raises every computed property, since almost all of them read shared state that any method
    /// may have changed.
    /// </summary>
    private void RaiseAll()
    {
        Raise(nameof(ShowSuccess));
        Raise(nameof(CompletionSequence));
        foreach (string name in new[] { nameof(Running), nameof(Finished), nameof(Animate), nameof(CanStop), nameof(StopLabel),
            nameof(IsDiscovering), nameof(IsResuming), nameof(ResumeSummary), nameof(CanRetry), nameof(CanContinue), nameof(HasIssues), nameof(HasProblems), nameof(ResultColor), nameof(StateColor), nameof(ResultGlyph),
            nameof(Percent), nameof(PercentLabel), nameof(Title), nameof(Description), nameof(CurrentFile),
            nameof(CurrentStep), nameof(FilePercent), nameof(FileBytes), nameof(FileCounter), nameof(Speed),
            nameof(Elapsed), nameof(Waiting), nameof(ActivityStatus), nameof(StateLabel), nameof(Total), nameof(Verified),
            nameof(Failed), nameof(Pending), nameof(Removed), nameof(Saved), nameof(Freed), nameof(ResultSummary), nameof(ErrorSummary), nameof(StageLabel), nameof(ConnectionLabel),
            nameof(ScanColor), nameof(ArchiveColor), nameof(CleanColor), nameof(FinishColor), nameof(DeviceArtwork) }) Raise(name);
    }
}
