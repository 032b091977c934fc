/*
 * Holds the media list scanned from one connected device and derives every screen label, count and
 * enablement flag from it. Files is the central collection: the constructor wraps it in a filtered
 * default view, and ReplaceFiles, ApplySession and ApplyToVisible change it or its rows while the
 * batching flag is set. That flag holds back per-row recounts and gallery rebuilds until the bulk
 * work ends. Setters for Device, DeviceReady, Busy and TransferVisible raise change notices for
 * the computed properties that read them, and pass device state on to Connection. LastSession
 * indexes its entries by remote path so that action edits on rows reach verified entries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Diagnostics;
using Microsoft.Win32;
using DalvaRo.Core;

namespace DalvaRo.Desktop;

public sealed class MainViewModel : Observable
{
    private bool transferVisible;
    /// <summary>
    /// While true, RowChanged neither marks uncommitted choices nor recounts, and the view's
    /// CollectionChanged skips the gallery rebuild; bulk methods set it inside try and clear it in
    /// finally.
    /// </summary>
    private bool batching;

    /// <summary>
    /// With no device, AllowsCleanup == false evaluates to false, so the move wording is shown.
    /// </summary>
    public string BulkActionLabel =>
        Device?.AllowsCleanup == false ? "Copy all media to PC   →" : "Move all media to PC   →";

    public string BulkActionDetail =>
        Device?.AllowsCleanup == false
            ? "Copies and verifies exposed photos and videos. Originals stay on your device and in the cloud."
            : "Copies, verifies, then permanently removes the originals from your device. One click starts all.";

    public bool CanMoveAll => CanInteract && !ScanInProgress && DeviceReady && Device is not null;
    public string DeviceLabel => Device?.Model ?? "No device connected";

    /// <summary>
    /// CanInteract reads TransferVisible, so every flag built on it is raised again, even when Set
    /// reports no change.
    /// </summary>
    public bool TransferVisible
    {
        get => transferVisible;
        set
        {
            Set(ref transferVisible, value);
            foreach (var n in new[] { nameof(CanInteract), nameof(CanScan), nameof(CanArchive), nameof(CanCleanup), nameof(CanMoveAll) })
            {
                Raise(n);
            }
        }
    }

    public bool ScanInProgress { get; private set; }
    private string scanProgressText = "Finding your photo and video folders…";
    public string ScanProgressText => scanProgressText;
    /// <summary>
    /// A scan in progress takes precedence; a null device counts as ready, so "ready to move" also
    /// shows when nothing is connected.
    /// </summary>
    public string ReadinessLabel => ScanInProgress ? "Finding your media" : Device is null || DeviceReady ? "ready to move" : "Not ready";
    public string HomeEmptyMessage => ScanInProgress ? "Discovering media folders on your phone…" : Device is null ? "Connect a device to discover where your media lives." : DeviceReady ? "No accessible media found." : "Waiting for access to your phone’s media.";

    /// <summary>
    /// The progress text is reset before raising, so the last message of an earlier scan is not
    /// shown again.
    /// </summary>
    public void BeginScan()
    {
        ScanInProgress = true;
        scanProgressText = "Finding your photo and video folders…";
        Connection.SetScanning(true);
        RaiseScan();
    }

    /// <summary>
    /// Reports that arrive after EndScan are dropped, so a late message cannot replace the idle
    /// text.
    /// </summary>
    public void ReportScanActivity(string message)
    {
        if (!ScanInProgress)
        {
            return;
        }

        scanProgressText = message;
        Raise(nameof(ScanProgressText));
    }

    public void EndScan()
    {
        ScanInProgress = false;
        Connection.SetScanning(false);
        RaiseScan();
    }

    /// <summary>
    /// Raises every property whose value reads ScanInProgress, so counts switch between "…" and
    /// real values in one pass.
    /// </summary>
    private void RaiseScan()
    {
        foreach (var n in new[] { nameof(ScanInProgress), nameof(ScanProgressText), nameof(PhotoCount), nameof(VideoCount), nameof(TotalSize), nameof(ReadinessLabel), nameof(HomeEmptyMessage), nameof(CanMoveAll), nameof(CanArchive) })
        {
            Raise(n);
        }
    }

    /// <summary>
    /// Shows "…" while scanning, a dash when a device is present but not ready, otherwise the count
    /// with group separators, e.g. 1234 photos gives "1,234" in an en-US culture.
    /// </summary>
    public string PhotoCount => ScanInProgress ? "…" : Device is null || DeviceReady ? Files.Count(f => f.Kind == "Photo").ToString("N0") : "—";
    public string VideoCount => ScanInProgress ? "…" : Device is null || DeviceReady ? Files.Count(f => f.Kind == "Video").ToString("N0") : "—";
    public ObservableCollection<HomeSource> HomeSources { get; } = [];
    public ObservableCollection<MediaRow> Highlights { get; } = [];
    public TransferViewModel Transfer { get; } = new(null);
    public DeviceConnectionViewModel Connection { get; } = new();
    /// <summary>
    /// Keyed by remote path with ordinal comparison and rebuilt on every LastSession assignment; if
    /// two entries share a path, the later one wins.
    /// </summary>
    private readonly Dictionary<string, ArchiveEntry> activeEntries = new(StringComparer.Ordinal);

    /// <summary>
    /// Groups files by source, largest count first, and pairs each group with a colour pair that
    /// cycles through the five tones, so the sixth group (i = 5) reuses the first. The share is the
    /// group's bytes over all bytes, e.g. 3 GB of 4 GB gives 75.0. The total is clamped to at least
    /// 1 so that an empty list, or zero-byte files, yields 0 instead of a division by zero.
    /// </summary>
    public void RefreshHomeSources()
    {
        HomeSources.Clear();
        var total = Math.Max(1L, Files.Sum(f => f.File.Size));
        (string Wash, string Accent)[] tones =
        [
            ("#ECF4E8", "#487748"), ("#E4F4ED", "#278668"), ("#E7F0FA", "#4686B8"),
            ("#EEEAF7", "#8E78B2"), ("#FBEEE3", "#B2855B")
        ];
        var sources = Files.GroupBy(f => f.Source).OrderByDescending(g => g.Count()).ToList();
        for (var i = 0; i < sources.Count; i++)
        {
            var group = sources[i];
            var (wash, accent) = tones[i % tones.Length];
            HomeSources.Add(new HomeSource(
                group.Key,
                group.Key == "Camera" ? "\uE722" : group.Key == "Screenshots" ? "\uE7F4" : "\uE8F2",
                $"{group.Count():N0} files", MediaTypes.SizeLabel(group.Sum(f => f.File.Size)),
                wash, accent, 100.0 * group.Sum(f => f.File.Size) / total));
        }
        Raise(nameof(PhotoCount));
        Raise(nameof(VideoCount));
    }
    public ObservableCollection<MediaRow> Files { get; } = [];
    public ObservableCollection<GalleryRow> GalleryRows { get; } = [];
    public ObservableCollection<SourceCard> Sources { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];
    public ObservableCollection<PhoneDevice> Devices { get; } = [];
    public AppSettings Settings { get; } = AppSettings.Load();
    public ICollectionView VisibleFiles { get; }
    private string search = "";
    private string sourceFilter = "All media";
    private string kindFilter = "All types";
    public string[] KindFilters { get; } = ["All types", "Photo", "Video"];
    private string status = "Connect your phone or tablet phone or tablet to begin.";
    private string notice = "";

    /// <summary>
    /// The default view is shared with any control bound to Files. The filter reads the three
    /// filter properties, so a change to any of them only takes effect after RefreshFilter calls
    /// Refresh.
    /// </summary>
    public MainViewModel()
    {
        VisibleFiles = CollectionViewSource.GetDefaultView(Files);
        // A row passes only if it matches the source, the kind and the search text; the search
        // matches the name or the path, ignoring case.
        VisibleFiles.Filter = o => o is MediaRow f
            && (SourceFilter == "All media" || f.Source == SourceFilter)
            && (KindFilter == "All types" || f.Kind == KindFilter)
            && (string.IsNullOrWhiteSpace(Search) || f.Name.Contains(Search, StringComparison.OrdinalIgnoreCase) || f.Path.Contains(Search, StringComparison.OrdinalIgnoreCase));
        // Refresh and changes to the collection both raise this event. ReplaceFiles suppresses it
        // while it fills the list and then calls RefreshFilter, which triggers one rebuild.
        VisibleFiles.CollectionChanged += (_, _) =>
        {
            if (!batching) RefreshGallery();
        };
        RefreshCounts();
    }

    /// <summary>
    /// Splits the visible rows, in view order, into rows of four; the last row may be shorter, e.g.
    /// 10 files give rows of 4, 4 and 2.
    /// </summary>
    private void RefreshGallery()
    {
        GalleryRows.Clear();
        foreach (var chunk in VisibleFiles.Cast<MediaRow>().Chunk(4))
        {
            GalleryRows.Add(new GalleryRow(chunk));
        }
    }

    private bool busy;
    /// <summary>
    /// CanInteract and every flag built on it read Busy, so they are all raised with it.
    /// </summary>
    public bool Busy { get => busy; set { Set(ref busy, value); Raise(nameof(CanInteract)); Raise(nameof(CanScan)); Raise(nameof(CanArchive)); Raise(nameof(CanCleanup)); Raise(nameof(CanMoveAll)); } }
    public bool CanInteract => !Busy && !TransferVisible;

    /// <summary>
    /// The new value is saved at once; an unchanged value returns early, so setting the same value
    /// does not write the settings again.
    /// </summary>
    public bool CompletionSoundEnabled
    {
        get => Settings.CompletionSoundEnabled;
        set
        {
            if (Settings.CompletionSoundEnabled == value)
            {
                return;
            }

            Settings.CompletionSoundEnabled = value;
            Settings.Save();
            Raise(nameof(CompletionSoundEnabled));
        }
    }

    /// <summary>
    /// Stored as a list of serials in the settings. The setter first removes every copy of the
    /// serial and then adds one only when true, so the list never ends up with duplicates. With no
    /// device the setter does nothing.
    /// </summary>
    public bool ManualStayAwake
    {
        get => Device is not null && Settings.ManualStayAwakeDevices.Contains(Device.Serial, StringComparer.Ordinal);
        set
        {
            if (Device is null)
            {
                return;
            }

            Settings.ManualStayAwakeDevices.RemoveAll(s => s == Device.Serial);
            if (value)
            {
                Settings.ManualStayAwakeDevices.Add(Device.Serial);
            }

            Settings.Save();
            Raise(nameof(ManualStayAwake));
        }
    }

    private bool deviceReady;
    /// <summary>
    /// Readiness is passed to Connection, and every label that switches between counts and "—" is
    /// raised.
    /// </summary>
    public bool DeviceReady
    {
        get => deviceReady;
        set
        {
            Set(ref deviceReady, value);
            Connection.SetReadiness(value);
            Raise(nameof(HomeEmptyMessage));
            Raise(nameof(PhotoCount));
            Raise(nameof(VideoCount));
            Raise(nameof(TotalSize));
            Raise(nameof(ReadinessLabel));
            Raise(nameof(CanArchive));
            Raise(nameof(CanMoveAll));
        }
    }

    private bool usbToolsReady;
    public bool UsbToolsReady
    {
        get => usbToolsReady;
        set { Set(ref usbToolsReady, value); Raise(nameof(ConnectionActionLabel)); }
    }
    public string ConnectionActionLabel => "Connect device  ↗";
    public bool CanScan => CanInteract && Device is not null;
    /// <summary>
    /// Needs at least one included file and a finished scan on a ready device.
    /// </summary>
    public bool CanArchive => CanInteract && !ScanInProgress && DeviceReady && Files.Any(f => f.Included) && Device is not null;
    /// <summary>
    /// Cleanup applies only to the session archived from the current device, and only when that
    /// session still has cleanup candidates.
    /// </summary>
    public bool CanCleanup => Device?.AllowsCleanup == true && CanInteract && LastSession is not null && LastSession.Device == Device && LastSession.CleanupCandidates.Any();
    private PhoneDevice? device;
    /// <summary>
    /// Assigning a device resets DeviceReady to false, so archive and move stay disabled until
    /// readiness is set again. The reset runs after Connection.SetDevice, so Connection sees the
    /// new device before it sees the readiness change.
    /// </summary>
    public PhoneDevice? Device
    {
        get => device;
        set
        {
            Set(ref device, value);
            Connection.SetDevice(value);
            Raise(nameof(BulkActionLabel));
            Raise(nameof(BulkActionDetail));
            DeviceReady = false;
            Raise(nameof(DeviceTitle)); Raise(nameof(DeviceSubtitle)); Raise(nameof(ModeLabel));
            Raise(nameof(Destination)); Raise(nameof(CanScan)); Raise(nameof(CanArchive)); Raise(nameof(CanCleanup));
            Raise(nameof(CanMoveAll));
            Raise(nameof(DeviceLabel));
            Raise(nameof(ManualStayAwake));
        }
    }
    public string DeviceTitle => Device is null ? "A little space for more life." : $"Let’s make room on your {Device.Model}.";
    public string DeviceSubtitle => Device is null ? "Connect your phone or tablet. Choose your memories. Keep them safe on your computer." : $"{Device.TypeLabel} · {Device.PlatformLabel} · {Device.Serial} · {(Device.Transport == PhoneTransport.FileTransfer ? "USB file transfer" : "USB debugging")}";
    public string ModeLabel => Device is null ? "NO DEVICE CONNECTED" : Device.TypeLabel.ToUpperInvariant() + " · USB";
    public string Destination => Settings.ArchiveRoot;
    public void DestinationChanged() => Raise(nameof(Destination));

    private ArchiveSession? lastSession;
    /// <summary>
    /// There is no equality check, so each assignment rebuilds the path index and recounts, even
    /// for the same session.
    /// </summary>
    public ArchiveSession? LastSession
    {
        get => lastSession;
        set
        {
            lastSession = value;
            activeEntries.Clear();
            if (value is not null)
            {
                foreach (var entry in value.Entries)
                {
                    activeEntries[entry.File.RemotePath] = entry;
                }
            }
            Raise(nameof(CanCleanup));
            RefreshCounts();
        }
    }
    /// <summary>
    /// Filters are refreshed only when Set reports a change; SourceFilter also rebuilds Sources so
    /// the selected flag moves to the new card.
    /// </summary>
    public string Search { get => search; set { if (Set(ref search, value)) RefreshFilter(); } }
    public string SourceFilter { get => sourceFilter; set { if (Set(ref sourceFilter, value)) { RefreshFilter(); RefreshSources(); } } }
    public string KindFilter { get => kindFilter; set { if (Set(ref kindFilter, value)) RefreshFilter(); } }
    public string Status { get => status; set => Set(ref status, value); }
    public string Notice { get => notice; set { Set(ref notice, value); Raise(nameof(HasNotice)); } }
    public bool HasNotice => !string.IsNullOrWhiteSpace(Notice);
    private double progress;
    public double Progress { get => progress; set => Set(ref progress, value); }
    public string TotalFiles => Files.Count.ToString("N0");
    public string TotalSize => ScanInProgress ? "Scanning…" : Device is null || DeviceReady ? MediaTypes.SizeLabel(Files.Sum(f => f.File.Size)) : "Not scanned";
    public string SelectedCount => Files.Count(f => f.Included).ToString("N0");
    public string SelectedSize => MediaTypes.SizeLabel(Files.Where(f => f.Included).Sum(f => f.File.Size));
    /// <summary>
    /// Rows already marked Removed are left out, so the figure shows only the space still to be
    /// freed.
    /// </summary>
    public string RemovalSize => MediaTypes.SizeLabel(Files.Where(f => f.Action == MediaAction.Remove && f.Status != "Removed").Sum(f => f.File.Size));
    /// <summary>
    /// Counts entries in the verified, removed-verified and cleanup-ready states.
    /// </summary>
    public string VerifiedCount => (LastSession?.Entries.Count(e => e.State is EntryState.VerifiedLocal or EntryState.RemovedVerified or EntryState.CleanupReady) ?? 0).ToString("N0");
    public string FilterSummary => $"{VisibleFiles.Cast<MediaRow>().Count():N0} of {Files.Count:N0} files";
    public string SelectionSummary => SelectedCount + " files to copy · " + SelectedSize + " across all filters";
    public string CleanupLabel => $"Review cleanup ({LastSession?.CleanupCandidates.Count() ?? 0})";
    public bool IsEmpty => Files.Count == 0;
    public bool HasUncommittedChoices { get; private set; }

    /// <summary>
    /// Handlers are removed from the old rows before clearing, so rows that are dropped no longer
    /// call RowChanged. A new row's default depends on whether the device allows cleanup, and a
    /// null device counts as allowing it. The steps after the batch run in order: counts, then
    /// sources (which also rebuild the home sources), then the filter (which rebuilds the gallery).
    /// </summary>
    public void ReplaceFiles(IEnumerable<MediaFile> files)
    {
        batching = true;
        try
        {
            foreach (var row in Files) row.PropertyChanged -= RowChanged;
            Files.Clear();
            foreach (var f in files) { var row = new MediaRow(f, Device?.AllowsCleanup != false); row.PropertyChanged += RowChanged; Files.Add(row); }
            HasUncommittedChoices = false;
        }
        finally
        {
            batching = false;
        }
        Highlights.Clear();
        // The highlights are the first three photos in scan order.
        foreach (var row in Files.Where(f => f.Kind == "Photo").Take(3)) Highlights.Add(row);
        Connection.SetMedia(Files.Select(row => row.File));
        RefreshCounts();
        RefreshSources();
        RefreshFilter();
        Raise(nameof(IsEmpty));
    }
    /// <summary>
    /// Runs three separate checks. An action edit made during a batch is still copied to its
    /// session entry, but only while that entry is in the VerifiedLocal state.
    /// </summary>
    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!batching && e.PropertyName == nameof(MediaRow.Action))
        {
            HasUncommittedChoices = true;
        }

        if (e.PropertyName is nameof(MediaRow.Action)
            && sender is MediaRow row
            && activeEntries.TryGetValue(row.Path, out var entry)
            && entry.State == EntryState.VerifiedLocal)
        {
            entry.Action = row.Action;
        }

        // The pattern binds as !batching && (Action or Status), so no recount happens during a
        // batch.
        if (!batching && e.PropertyName is nameof(MediaRow.Action) or nameof(MediaRow.Status)) RefreshCounts();
    }

    /// <summary>
    /// The check runs before the loop, so choices count as uncommitted only if some visible,
    /// non-removed row actually changes. Removed rows keep their action. A single RefreshCounts in
    /// finally replaces a recount per row.
    /// </summary>
    public void ApplyToVisible(MediaAction action)
    {
        if (VisibleFiles.Cast<MediaRow>().Any(row => row.Status != "Removed" && row.Action != action))
        {
            HasUncommittedChoices = true;
        }

        batching = true;
        try
        {
            foreach (var row in VisibleFiles.Cast<MediaRow>().Where(r => r.Status != "Removed"))
            {
                row.Action = action;
            }
        }
        finally { batching = false; RefreshCounts(); }
    }

    /// <summary>
    /// ToDictionary throws if two rows share a path, so paths in Files must be unique. Entries with
    /// no matching row are skipped.
    /// </summary>
    public void ApplySession(ArchiveSession session)
    {
        var rows = Files.ToDictionary(row => row.Path, StringComparer.Ordinal);
        batching = true;
        try
        {
            foreach (var entry in session.Entries)
            {
                if (rows.TryGetValue(entry.File.RemotePath, out var row))
                {
                    row.Status = entry.State switch
                    {
                        EntryState.VerifiedLocal => "Verified",
                        EntryState.RemovedVerified => "Removed",
                        EntryState.Failed => "Copy failed",
                        EntryState.Skipped => "Retained",
                        EntryState.NeedsReview or EntryState.CleanupReady => "Check device",
                        _ => "Not copied"
                    };
                    // The detail column shows the error if there is one, and otherwise the local
                    // copy's path.
                    row.Error = entry.Error ?? entry.LocalPath;
                    // Rows whose originals were removed are set back to Copy.
                    if (entry.State == EntryState.RemovedVerified) row.Action = MediaAction.Copy;
                }
            }
        }
        finally { batching = false; RefreshCounts(); }
    }

    /// <summary>
    /// Raises every count and flag that depends on row actions, row statuses or the session.
    /// </summary>
    public void RefreshCounts()
    {
        foreach (var n in new[] { nameof(TotalFiles), nameof(TotalSize), nameof(SelectedCount), nameof(SelectedSize), nameof(RemovalSize), nameof(VerifiedCount), nameof(SelectionSummary), nameof(CanArchive), nameof(CanCleanup), nameof(CleanupLabel) }) Raise(n);
    }

    private void RefreshFilter() { VisibleFiles.Refresh(); Raise(nameof(FilterSummary)); }

    /// <summary>
    /// The four fixed sources come first and always get a card, even with zero files. Distinct
    /// keeps each fixed source to one card even when scanned files use that source too. The method
    /// ends by rebuilding the home sources.
    /// </summary>
    public void RefreshSources()
    {
        Sources.Clear();
        Sources.Add(new SourceCard("All media", "\uE8B7", Files.Count, SourceFilter == "All media"));
        foreach (var name in new[] { "Camera", "WhatsApp", "Telegram", "Screenshots" }.Concat(Files.Select(f => f.Source)).Distinct())
        {
            Sources.Add(new SourceCard(
                name,
                name == "Camera" ? "\uE722" : name == "Screenshots" ? "\uE7F4" : "\uE8F2",
                Files.Count(f => f.Source == name),
                SourceFilter == name));
        }
        RefreshHomeSources();
    }
}
