using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DalvaRo.Core;
using DalvaRo.Licensing;
using DalvaRo.Updates;

namespace DalvaRo.Desktop;

public partial class MainWindow : Window
{
    private const string HelperPackage = "DalvaRoHelper.apk";
    private static readonly string Version = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
    private static readonly string InstallManifest = Path.Combine(AppContext.BaseDirectory, "install-manifest.json");
    private readonly MainViewModel vm = new();
    private readonly string? renderPath;
    private readonly string? view;
    private readonly string? reportPath;
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ArchiveEngine engine = new();
    private readonly MoveAllService mover;
    private readonly ArchiveRetryService retrier;
    private readonly Dictionary<PhoneDevice, WindowsMtpConnection> connections = [];
    private string? adb;
    private IPhoneStorage? phone;
    private CancellationTokenSource? work;
    private CancellationTokenSource? thumbnails;
    private LicenseClient? license;
    private BackgroundUpdates? updates;
    private bool installing;
    private int ticks;
    private MtpBackupSource? backupSource;
    private IReadOnlyList<BackupItem> backupItems = [];
    private string? backupFolder;
    private BackupManifest? backup;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public MainWindow(string? renderPath, string? view, string? reportPath)
    {
        InitializeComponent();
        this.renderPath = renderPath;
        this.view = view;
        this.reportPath = reportPath;
        mover = new(engine);
        retrier = new(engine);
        DataContext = vm;
        AdbPathText.Text = string.IsNullOrEmpty(vm.Settings.AdbPath) ? "Found automatically" : vm.Settings.AdbPath;
        vm.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Device) && vm.Device is not null) await ScanAsync();
        };
        BackupPanel.Requested += Backup_Requested;
        timer.Tick += Timer_Tick;
    }

    /// <summary>Stops running work after an unexpected error.</summary>
    public void StopAfterFatalError()
    {
        timer.Stop();
        vm.Transfer.RequestStop();
        lifetime.Cancel();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (reportPath is not null) await OpenReportAsync(reportPath);
        ShowView(view ?? (reportPath is null ? "home" : "transfer"));
        if (renderPath is not null)
        {
            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
            var content = (FrameworkElement)Content;
            var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            using (var stream = File.Create(renderPath)) new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
            PresentationTraceSources.DataBindingSource.Flush();
            Application.Current.Shutdown();
            return;
        }
        timer.Start();
        StartUpdates();
        var licensing = StartLicensingAsync();
        await LoadHistoryAsync();
        await ConnectAsync();
        await licensing;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        StopAfterFatalError();
        foreach (var connection in connections.Values) connection.Dispose();
        license?.Dispose();
        updates?.Dispose();
    }

    private void ShowView(string name) =>
        Views.SelectedItem = Views.Items.OfType<TabItem>().FirstOrDefault(tab => (string)tab.Tag == name) ?? Views.Items[0];

    private void Views_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == Views) vm.TransferVisible = Views.SelectedItem == TransferTab;
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        vm.Transfer.Tick();
        if (++ticks % 3 != 0) return;
        if (!vm.Busy && vm.Device is { } device && connections.TryGetValue(device, out var connection)
            && !await WindowsMtpConnection.IsPresentAsync(connection.ConnectionId, lifetime.Token))
        {
            thumbnails?.Cancel();
            connections.Remove(device);
            connection.Dispose();
            phone = null;
            vm.Device = null;
            vm.Devices.Remove(device);
            vm.ReplaceFiles([]);
            vm.Notice = $"{device.Model} was unplugged. Reconnect it, then choose Connect device.";
        }
        await InstallUpdateWhenIdleAsync();
    }

    // connect: USB file transfer and USB debugging discovery.
    private async Task ConnectAsync()
    {
        thumbnails?.Cancel();
        vm.Busy = true;
        var notices = new List<string>();
        try
        {
            phone = null;
            vm.Device = null;
            vm.Devices.Clear();
            foreach (var old in connections.Values) old.Dispose();
            connections.Clear();
            try
            {
                var discovery = await WindowsMtpConnection.DiscoverAsync(lifetime.Token);
                foreach (var connection in discovery.Connections)
                {
                    connections[connection.Device] = connection;
                    vm.Devices.Add(connection.Device);
                }
                notices.Add(discovery.Notice);
            }
            catch (Exception error) when (error is IOException or TimeoutException or Win32Exception or InvalidOperationException or OperationCanceledException)
            {
                notices.Add(error.Message);
            }
            adb = AdbTools.Resolve(vm.Settings.AdbPath);
            vm.UsbToolsReady = adb is not null;
            if (adb is not null)
            {
                try
                {
                    var (devices, remedy) = await AdbTools.DiscoverAsync(adb, lifetime.Token);
                    foreach (var device in devices) vm.Devices.Add(device);
                    notices.Add(remedy ?? "");
                }
                catch (Exception error) when (error is IOException or TimeoutException or Win32Exception)
                {
                    notices.Add(error.Message);
                }
            }
            vm.Notice = string.Join(" ", notices.Where(notice => !string.IsNullOrWhiteSpace(notice)));
        }
        finally { vm.Busy = false; }
        vm.Device = vm.Devices.FirstOrDefault();
    }

    // scan: through PhoneScanRecovery, then battery/storage telemetry and thumbnails.
    private async Task ScanAsync()
    {
        if (vm.Device is not { } device) return;
        thumbnails?.Cancel();
        connections.TryGetValue(device, out var mtp);
        IPhoneStorage storage = mtp is not null
            ? new MtpPhoneStorage(mtp, new Progress<string>(message =>
            {
                vm.ReportScanActivity(message);
                vm.Transfer.ScanActivity(message);
            }), () => Dispatcher.InvokeAsync(() => vm.DeviceReady = true))
            : new AdbPhoneStorage(adb!, device);
        phone = storage;
        vm.Busy = true;
        vm.BeginScan();
        try
        {
            var result = await PhoneScanRecovery.ScanAsync(storage,
                attempt => vm.ReportScanActivity($"Recovering USB connection · scan retry {attempt} of 2…"), lifetime.Token);
            vm.ReplaceFiles(result.Files);
            vm.DeviceReady = true;
            vm.Notice = string.Join(" ", result.Warnings);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException or Win32Exception or UnauthorizedAccessException or OperationCanceledException)
        {
            vm.ReplaceFiles([]);
            vm.DeviceReady = false;
            vm.Notice = error.Message;
        }
        finally
        {
            vm.EndScan();
            vm.Busy = false;
        }
        if (((IDeviceTelemetry?)mtp ?? storage as IDeviceTelemetry) is { } telemetry)
        {
            try
            {
                var reading = await telemetry.ReadTelemetryAsync(lifetime.Token);
                vm.Status = $"{reading.DeviceName ?? device.Model} · battery {(reading.BatteryPercent is { } battery ? battery + "%" : "unknown")}"
                    + (reading.Charging == true ? " (charging)" : "")
                    + (reading.AvailableBytes is { } free ? $" · {MediaTypes.SizeLabel(free)} free" : "")
                    + (reading.TotalBytes is { } total ? $" of {MediaTypes.SizeLabel(total)}" : "");
            }
            catch (Exception error) when (error is IOException or TimeoutException or Win32Exception or OperationCanceledException)
            {
                vm.Status = "Battery and storage could not be read. " + error.Message;
            }
        }
        if (mtp is not null) await LoadThumbnailsAsync(mtp);
    }

    private async Task LoadThumbnailsAsync(WindowsMtpConnection mtp)
    {
        var cts = thumbnails = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            foreach (var row in vm.Files.ToList())
            {
                try
                {
                    var data = await mtp.ThumbnailAsync(row.Path, cts.Token);
                    if (data.Length == 0)
                    {
                        row.ThumbnailUnavailable = true;
                        row.ThumbnailStatus = "No preview on the device";
                        continue;
                    }
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 240;
                    image.StreamSource = new MemoryStream(data);
                    image.EndInit();
                    image.Freeze();
                    row.Thumbnail = image;
                    row.ThumbnailStatus = row.Name;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception error) when (error is IOException or NotSupportedException or FormatException or InvalidOperationException)
                {
                    row.ThumbnailUnavailable = true;
                    row.ThumbnailStatus = "Preview unavailable";
                    if (PhoneUnavailableException.IsUnavailable(error)) return;
                }
            }
        }
        finally
        {
            if (thumbnails == cts) thumbnails = null;
            cts.Dispose();
        }
    }

    // licence gate before every phone operation.
    private LicenseClient License()
    {
        if (license is null)
        {
            license = CommerceRuntime.Create();
            license.Changed += (_, _) => Dispatcher.InvokeAsync(ShowAccess);
        }
        return license;
    }

    private void ShowAccess()
    {
        if (license is null) return;
        var access = AccessPresentation.Create(license.State, license.EffectiveNow, license.CanUseDeviceMedia, license.AccessExpiresAt?.ToUnixTimeMilliseconds());
        AccountButton.Content = access.Button;
        AccountButton.ToolTip = access.Title + " · " + access.Detail;
    }

    private async Task StartLicensingAsync()
    {
        LicenseClient client;
        try
        {
            client = License();
            ShowAccess();
            await WindowsInstallation.EnsureFirstEventAsync(client, InstallManifest, Version, lifetime.Token);
            await client.RecordInstallationAsync("launched", Version, DateTimeOffset.UtcNow, lifetime.Token);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or CryptographicException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            vm.Notice = "Account: " + error.Message;
            return;
        }
        try { await client.ReportInstallationAsync(lifetime.Token); }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Installation history stays saved and is reported at the next refresh.
        }
    }

    private async Task<bool> AccessAsync()
    {
        try
        {
            await License().EnsureAccessAsync(lifetime.Token);
            return true;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException or JsonException or CryptographicException or UnauthorizedAccessException or OperationCanceledException)
        {
            MessageBox.Show(this, error.Message, Title);
            return false;
        }
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        LicenseClient client;
        try { client = License(); }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or CryptographicException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, error.Message, Title);
            return;
        }
        new AccountWindow(client) { Owner = this }.ShowDialog();
        ShowAccess();
    }

    // archive, cleanup, move all, continue and retry share one transfer run.
    private async Task RunAsync(Action<PhoneDevice> start, Func<IPhoneStorage, IProgress<MoveProgress>, CancellationToken, Task<MoveResult>> operation)
    {
        if (phone is not { } storage)
        {
            MessageBox.Show(this, "Connect the phone or tablet first.", Title);
            return;
        }
        if (!await AccessAsync()) return;
        thumbnails?.Cancel();
        var cts = work = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        vm.Busy = true;
        ShowView("transfer");
        start(storage.Device);
        PhoneAwakeLease? lease = null;
        MoveResult? result = null;
        Exception? failure = null;
        using (new ComputerAwakeScope())
        {
            try
            {
                lease = await AwakeAsync(storage.Device, cts.Token);
                result = await operation(storage, new Progress<MoveProgress>(vm.Transfer.Update), cts.Token);
            }
            catch (Exception error) when (error is OperationCanceledException or IOException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or TimeoutException or Win32Exception)
            {
                failure = error;
            }
            if (lease is not null)
            {
                vm.Transfer.Finalizing();
                vm.Transfer.SetAwakeStatus(await lease.ReleaseAsync());
            }
        }
        if (result is not null)
        {
            vm.Transfer.Finish(result);
            if (result.Session is { } session)
            {
                vm.LastSession = session;
                vm.ApplySession(session);
            }
        }
        else if (failure is OperationCanceledException) vm.Transfer.CancelBeforeResult();
        else vm.Transfer.Fail(failure!.Message, (failure as ArchivePersistenceException)?.Session, PhoneUnavailableException.IsUnavailable(failure));
        work = null;
        cts.Dispose();
        vm.Busy = false;
        await LoadHistoryAsync();
        if (vm.Transfer.TryConsumeCompletion())
        {
            Medallion.Reveal(SystemParameters.ClientAreaAnimation);
            if (vm.CompletionSoundEnabled) CompletionSound.Play();
        }
    }

    private async Task<PhoneAwakeLease?> AwakeAsync(PhoneDevice device, CancellationToken ct)
    {
        try
        {
            var lease = device.Transport == PhoneTransport.Adb && adb is not null
                ? await new PhoneAwakeManager(new ProcessCommandRunner(), new JsonAwakeJournal()).AcquireAsync(adb, device.Serial, ct)
                : vm.ManualStayAwake ? device.IsApple ? PhoneAwakeLease.ManualApple() : PhoneAwakeLease.Manual() : null;
            vm.Transfer.SetAwakeStatus(lease?.Status ?? "Keep awake: not active. Keep the device unlocked, or turn on manual stay-awake in Settings.");
            return lease;
        }
        catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException or Win32Exception)
        {
            vm.Transfer.SetAwakeStatus("Keep awake unavailable: " + error.Message);
            return null;
        }
    }

    private static IProgress<SyncProgress> Sync(IProgress<MoveProgress> progress, MovePhase phase) => new InlineProgress<SyncProgress>(p =>
        progress.Report(new MoveProgress(phase, p.Total == 0 ? 0 : 100.0 * (p.Completed + (p.Activity?.Fraction ?? 0)) / p.Total,
            p.Message, p.Total, p.VerifiedFiles, 0, p.VerifiedBytes, 0, p.Activity, p.FailedFiles, p.Completed)));

    private static MoveResult Result(ArchiveSession session, MoveOutcome done) => new(
        session.Status.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? MoveOutcome.Cancelled
        : session.Entries.Any(e => e.State is EntryState.CleanupFailed or EntryState.RemovalUnconfirmed) ? MoveOutcome.RemovalUncertain
        : session.Entries.Any(e => e.State is not (EntryState.Verified or EntryState.Removed)) ? MoveOutcome.Incomplete
        : done, session, null, []);

    private Task ArchiveAsync(IReadOnlyList<TransferChoice> choices) => RunAsync(
        device => vm.Transfer.StartArchive(device.FormFactor),
        async (storage, progress, ct) => Result(await engine.ArchiveAsync(storage, choices, vm.Settings.ArchiveRoot, Sync(progress, MovePhase.Archive), ct), MoveOutcome.CopyComplete));

    private async void Archive_Click(object sender, RoutedEventArgs e) =>
        await ArchiveAsync(vm.Files.Where(row => row.Included).Select(row => new TransferChoice(row.File, row.Action)).ToList());

    private async void MoveAll_Click(object sender, RoutedEventArgs e)
    {
        if (vm.Device?.AllowsCleanup == false)
            await ArchiveAsync(vm.Files.Select(row => new TransferChoice(row.File, MediaAction.Copy)).ToList());
        else
            await RunAsync(device => vm.Transfer.Start(device.FormFactor),
                (storage, progress, ct) => mover.MoveAsync(storage, vm.Settings.ArchiveRoot, progress, ct));
    }

    private async void Cleanup_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.CanCleanup || vm.LastSession is not { } session) return;
        var confirm = new CleanupWindow(session) { Owner = this };
        if (confirm.ShowDialog() != true) return;
        await RunAsync(device => vm.Transfer.Start(device.FormFactor), async (storage, progress, ct) =>
        {
            await engine.CleanupAsync(storage, session, confirm.Confirmation, Sync(progress, MovePhase.Cleanup), ct);
            return Result(session, MoveOutcome.Success);
        });
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.Transfer.CanContinue || vm.Transfer.ReportSession is not { } previous) return;
        await RunAsync(_ => vm.Transfer.StartResume(previous),
            (storage, progress, ct) => mover.ResumeAsync(storage, previous, previous.ArchiveRoot, progress, ct));
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.Transfer.CanRetry || vm.Transfer.ReportSession is not { } previous) return;
        await RunAsync(device =>
        {
            vm.Transfer.Start(device.FormFactor, copiesOnly: true);
            vm.Transfer.SetRetrySource(previous);
        }, (storage, progress, ct) => retrier.RetryAsync(storage, previous, vm.Settings.ArchiveRoot, progress, ct));
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        vm.Transfer.RequestStop();
        work?.Cancel();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    private void Source_Click(object sender, RoutedEventArgs e) =>
        vm.SourceFilter = ((SourceCard)((FrameworkElement)sender).DataContext).Name;

    private void ApplyToVisible_Click(object sender, RoutedEventArgs e) =>
        vm.ApplyToVisible((MediaAction)int.Parse((string)((FrameworkElement)sender).Tag));

    // history and saved reports.
    private async Task LoadHistoryAsync()
    {
        try
        {
            var sessions = await ArchiveEngine.HistoryAsync(vm.Settings.ArchiveRoot, lifetime.Token);
            vm.History.Clear();
            foreach (var session in sessions) vm.History.Add(new HistoryRow(session));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            vm.Notice = error.Message;
        }
    }

    private void History_Open(object sender, MouseButtonEventArgs e)
    {
        if (((DataGrid)sender).SelectedItem is not HistoryRow row) return;
        vm.Transfer.Restore(row.Session);
        ShowView("transfer");
    }

    private async Task OpenReportAsync(string path)
    {
        try
        {
            await using var stream = ArchiveEngine.OpenManifestRead(path);
            vm.Transfer.Restore(await JsonSerializer.DeserializeAsync<ArchiveSession>(stream, ArchiveEngine.JsonOptions, lifetime.Token)
                ?? throw new InvalidDataException("The saved report is empty."));
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            vm.Notice = "The saved report could not be opened. " + error.Message;
        }
    }

    // backup: BackupView's requests through MtpBackupSource and BackupVault.
    private async void Backup_Requested(string verb)
    {
        if (verb == "help")
        {
            MessageBox.Show(this,
                "Scan forensic lists the backup files the device shares over USB file transfer. Create encrypted backup saves the checked categories, or the selected rows, in a new folder encrypted with your password. "
                + "Open backup lists a saved backup; Verify archive decrypts and checks every file in it. PC restore and Restore to device write the selected rows, or every opened file. "
                + "Send helper copies the helper package to the device's Download folder and checks it.",
                "Backup help");
            return;
        }
        if (vm.Busy) return;
        var mtp = vm.Device is { } device && connections.TryGetValue(device, out var connection) ? connection : null;
        var password = BackupPanel.Secret;
        var progress = new Progress<BackupObservation>(BackupPanel.Observe);
        var cts = work = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        vm.Busy = true;
        try
        {
            switch (verb)
            {
                case "scan":
                    backupSource = new MtpBackupSource(FileTransfer(mtp), new Progress<string>(message => BackupPanel.Status(message)));
                    var inventory = await backupSource.ScanAsync(cts.Token);
                    backupItems = inventory.Items;
                    BackupPanel.Inventory(inventory.Items, inventory.Warnings);
                    break;
                case "create":
                    if (backupSource is null || password.Length == 0 || password != BackupPanel.Confirmation)
                        throw new InvalidOperationException("Scan the device, then enter the same backup password in both boxes.");
                    if (PickFolder("Choose where to save the encrypted backup") is not { } parent || !await AccessAsync()) break;
                    var created = Path.Combine(parent, $"DalvaRo backup {DateTime.Now:yyyy-MM-dd HHmmss}");
                    KeepOpened(created, await BackupVault.CreateAsync(backupSource, BackupPanel.Selected(backupItems), created, password, progress, cts.Token));
                    break;
                case "open":
                    if (PickFolder("Choose an encrypted backup folder") is { } chosen)
                        KeepOpened(chosen, await BackupVault.OpenAsync(chosen, password, cts.Token));
                    break;
                case "verify":
                    var issues = await BackupVault.VerifyAsync(OpenedFolder(), password, progress, cts.Token);
                    BackupPanel.Status(issues.Count == 0 ? "Every file in this backup was decrypted and verified." : $"{issues.Count:N0} problems found in this backup.",
                        string.Join(" · ", issues.Take(3).Select(issue => issue.Path + ": " + issue.Detail)));
                    break;
                case "restore-pc":
                    var folder = OpenedFolder();
                    if (PickFolder("Choose where to restore the files") is not { } destination) break;
                    await BackupVault.RestoreAsync(folder, password, ChosenFiles(), destination, progress, cts.Token);
                    BackupPanel.Status("Restored and verified on this PC.", destination);
                    break;
                case "restore-phone":
                    var target = FileTransfer(mtp);
                    var files = ChosenFiles();
                    var stage = Path.Combine(AppSettings.DataDirectory, "Restore", Guid.NewGuid().ToString("N"));
                    try
                    {
                        await BackupVault.RestoreAsync(OpenedFolder(), password, files, stage, progress, cts.Token);
                        var remote = await MtpBackupSource.RestoreToPhoneAsync(target, target, stage, files, progress, cts.Token);
                        BackupPanel.Status("Restored and verified on the device.", remote);
                    }
                    finally
                    {
                        if (Directory.Exists(stage)) Directory.Delete(stage, true);
                    }
                    break;
                case "helper":
                    await SendHelperAsync(FileTransfer(mtp), cts.Token);
                    break;
            }
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException or CryptographicException or NotSupportedException or OperationCanceledException)
        {
            BackupPanel.Status(error.Message);
        }
        finally
        {
            if (verb != "scan") BackupPanel.ForgetSecrets();
            work = null;
            cts.Dispose();
            vm.Busy = false;
        }
    }

    private static WindowsMtpConnection FileTransfer(WindowsMtpConnection? connection) => connection
        ?? throw new InvalidOperationException("Backups use USB file transfer. Connect the device in File transfer mode and choose it on Home.");

    private string OpenedFolder() => backupFolder ?? throw new InvalidOperationException("Open a backup first.");

    private IReadOnlyList<BackupFile> ChosenFiles() =>
        BackupPanel.FilesGrid.SelectedItems.OfType<BackupFile>().ToList() is { Count: > 0 } selected ? selected
        : backup?.Files ?? throw new InvalidOperationException("Open a backup first.");

    private void KeepOpened(string folder, BackupManifest manifest)
    {
        backupFolder = folder;
        backup = manifest;
        BackupPanel.Opened(manifest);
    }

    private async Task SendHelperAsync(WindowsMtpConnection mtp, CancellationToken ct)
    {
        var root = (await mtp.ChildrenAsync("/", ct)).FirstOrDefault(item => item.IsDirectory && !item.IsLink && MtpPhoneStorage.IsDirectChild("/", item.Path))
            ?? throw new PhoneStorageAccessException("The phone does not expose writable shared storage.");
        using var memory = new MemoryStream();
        using (var resource = typeof(MainWindow).Assembly.GetManifestResourceStream(HelperPackage)
            ?? throw new IOException("The helper package is missing from this build."))
            await resource.CopyToAsync(memory, ct);
        var package = memory.ToArray();
        var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + HelperPackage);
        var remote = $"{root.Path}/Download/{HelperPackage}";
        try
        {
            await File.WriteAllBytesAsync(local, package, ct);
            await mtp.UploadBackupFileAsync(local, remote, ct,
                new Progress<StorageProgress>(p => BackupPanel.Observe(new BackupObservation("Sending the helper to the device", 0, 1, p.Bytes, p.TotalBytes))));
            await using var check = await mtp.OpenReadAsync(remote, ct);
            if (await BackupVault.HashAsync(check, package.Length, ct, null) != Convert.ToHexStringLower(SHA256.HashData(package)))
                throw new IOException("The device did not return the helper intact.");
        }
        finally { File.Delete(local); }
        BackupPanel.Status("Helper sent and verified on the device.", remote);
    }

    private string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    // settings.
    private async void ArchiveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (PickFolder("Choose the archive folder") is not { } folder) return;
        vm.Settings.ArchiveRoot = folder;
        vm.Settings.Save();
        vm.DestinationChanged();
        await LoadHistoryAsync();
    }

    private void AdbPath_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose adb.exe", Filter = "adb.exe|adb.exe" };
        if (dialog.ShowDialog(this) != true) return;
        vm.Settings.AdbPath = dialog.FileName;
        vm.Settings.Save();
        AdbPathText.Text = dialog.FileName;
        vm.UsbToolsReady = AdbTools.Resolve(dialog.FileName) is not null;
    }

    // background updates.
    private void StartUpdates()
    {
        try
        {
            updates = new BackgroundUpdates(AppSettings.DataDirectory, UpdateProduct.Desktop, new Version(Version), UpdateSigning.Load());
            updates.Changed += status => Dispatcher.InvokeAsync(() => UpdateText.Text = status.Detail);
            _ = updates.CheckAsync(lifetime.Token);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            UpdateText.Text = error.Message;
        }
    }

    private async Task InstallUpdateWhenIdleAsync()
    {
        if (installing || updates is null || DateTimeOffset.UtcNow < updates.AutomaticInstallAfter || BackupPanel.BlocksAutomaticUpdate
            || !UpdateInstallPolicy.CanInstall(updates.ReadyFile is not null, File.Exists(InstallManifest), vm.Busy, vm.Transfer.Running,
                OwnedWindows.Count > 0, IsActive, IdleTime()))
            return;
        installing = true;
        try
        {
            var report = vm.Transfer.ReportSession?.ManifestPath;
            using var installer = await updates.StartInstallerAsync((File.Exists(report) ? report : null)!, lifetime.Token);
            Application.Current.Shutdown();
        }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
        {
            UpdateText.Text = error.Message;
        }
        finally { installing = false; }
    }

    private static TimeSpan IdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time)) : TimeSpan.Zero;
    }
}
