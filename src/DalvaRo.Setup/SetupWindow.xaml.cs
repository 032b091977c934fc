/*
 * Drives the interactive setup window in three modes chosen from the command line: install,
 * two-stage uninstall, and rendering the window to a PNG. The busy, complete and operation fields
 * coordinate the button handlers, the Cancel button and window closing; while busy, closing is
 * refused and cancellation is requested instead. Installing streams the embedded payload through
 * the install engine and then reports the event. Uninstalling first relaunches a copy of this
 * executable from the data directory, and that copy waits for the original to exit before removing
 * the application.
 */
using DalvaRo.Updates;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalvaRo.Setup;

public partial class SetupWindow : Window
{
    private readonly InstallLayout layout = SetupProduct.Layout;
    private readonly WindowsRegistration registration = SetupProduct.Registration;
    private readonly bool uninstall;
    private readonly int? uninstallParent;
    private CancellationTokenSource? operation;
    private bool busy;
    private bool complete;
    public SetupWindow(string[] args)
    {
        InitializeComponent();
        Title = SetupProduct.DisplayName + " Setup";
        ProductNameText.Text = SetupProduct.DisplayName;
        VersionText.Text = "VERSION " + SetupProduct.Version + " · WINDOWS 64-BIT";
        if (SetupProduct.IsAdmin)
        {
            ProductNameText.Text = "ZALDEREN Phone Sync";
            BrandTaglineText.Text = "ADMIN CONTROL ROOM";
            Heading.Text = "Your app. Under control.";
            Description.Text = "Install your private ZALDEREN Phone Sync control room. Use the same ZALDEREN staff ID, password and authenticator as Torterix Admin.";
            TrialBadge.Text = "PRIVATE ADMINISTRATION";
            FeatureSummary.Text = "Customer access.\nTrials and subscriptions.\nOne familiar sign-in.";
            InstallDetails.Text = "Current Windows user · Private admin app · Start menu shortcut";
                        LicenseBox.Visibility = TermsButton.Visibility = Visibility.Collapsed; LicenseBox.IsChecked = true; InstallButton.Content = "Install ZALDEREN Phone Sync Admin  →";
            SetupNote.Text = "The installer contains no passwords, staff sessions, payment credentials or customer records.";
        }
        // Grey-area window (fixed size) must fit any screen. Cap the
        // window's dimensions at the screen's work area so a 13" 1366×768
        // laptop sees the fully-rendered window without manual zoom-out.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 32);
        LocationText.Text = layout.ApplicationDirectory;
        // Either uninstall argument switches the text and button to uninstall mode; only the
        // worker form with a numeric parent ID starts removal automatically on load.
        uninstall = args.Contains("--uninstall") || args.Contains("--uninstall-worker");
        if (uninstall)
        {
                                    Heading.Text = "Uninstall ZALDEREN Phone Sync";
            Description.Text = "Remove the application and its shortcuts. Your media archives, settings and downloaded USB tools will be preserved.";
            ConsentPanel.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            InstallButton.Content = "Uninstall";
        }
        if (args.Length == 2 && args[0] == "--uninstall-worker" && int.TryParse(args[1], out var parentId))
        {
            uninstallParent = parentId;
            Loaded += async (_, _) => await RemoveAsync();
        }
        // Render mode draws the window content at 96 DPI to a PNG at the path in args[1], then
        // exits without installing anything; App skips the single-instance mutex for this mode.
        if (args.Length == 2 && args[0] == "--render-ui")
        {
            Loaded += async (_, _) =>
            {
                // Flush deferred layout work before capturing the rasterised
                // tree.
                await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                var content = (FrameworkElement)Content;
                // The bitmap size is the content's laid-out size, truncated to whole pixels.
                var bitmap = new RenderTargetBitmap(
                    (int)content.ActualWidth,
                    (int)content.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                bitmap.Render(content);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
                using var stream = File.Create(args[1]);
                new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
                Application.Current.Shutdown();
            };
        }
    }

    private static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>
    /// Install is allowed only when not busy and the license box is checked; the null check covers
    /// calls that arrive before InitializeComponent has assigned InstallButton.
    /// </summary>
    private void Consent_Changed(object sender, RoutedEventArgs e)
    {
        if (InstallButton is not null) InstallButton.IsEnabled = !busy && LicenseBox.IsChecked == true;
    }

    private void Terms_Click(object sender, RoutedEventArgs e) => Open(OfficialUsbToolsInstaller.LicenseUrl);

    /// <summary>
    /// One button serves every stage. After completion it launches the installed application
    /// (install mode only) and closes. During an operation it is ignored, and in uninstall mode it
    /// hands off to RemoveAsync.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (complete)
        {
            if (!uninstall) Open(layout.ApplicationPath);
            Close();
            return;
        }
        if (busy) return;
        if (uninstall) { await RemoveAsync(); return; }
        busy = true; operation = new CancellationTokenSource();
        ConsentPanel.IsEnabled = false; InstallButton.IsEnabled = false; CancelButton.Content = "Cancel installation";
        try
        {
            await using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("SamsungSync.Payload.exe")
                ?? throw new IOException("Application payload missing. Build the installer again.");
            // Whether a manifest exists before installing decides if the event is reported as
            // updated or installed.
            var updating = File.Exists(layout.ManifestPath);
            var result = await new InstallEngine(SetupProduct.Tools, registration, SetupProduct.Version).InstallAsync(
                layout, payload, Environment.ProcessPath!, LicenseBox.IsChecked == true, ShortcutBox.IsChecked == true,
                                new Progress<InstallProgress>(p => { if (busy) { Progress.Value = p.Percent; StatusText.Text = p.Message; } }), operation.Token);
            var reminder = await InstallationReportingForSetup.RecordAsync(
                updating ? "updated" : "installed", result.Application.InstalledAt, operation.Token);
            complete = true; Progress.Value = 100;
            Heading.Text = "You’re ready to connect."; Description.Text = SetupProduct.IsAdmin
                ? "ZALDEREN Phone Sync Admin is installed. Sign in with your existing ZALDEREN owner account to open your private workspace."
                : "ZALDEREN Phone Sync and the Android USB tools are installed. " + reminder;
            StatusText.Text = result.Warnings.Count == 0 ? "Installation complete. No device files were changed." : string.Join(" ", result.Warnings);
            ConsentPanel.Visibility = Visibility.Collapsed; InstallButton.Content = "Launch ZALDEREN Phone Sync  →"; CancelButton.Content = "Close";
        }
        catch (OperationCanceledException)
        { StatusText.Text = "Installation canceled. Existing archives have not been changed."; }
        catch (Exception error) { StatusText.Text = "Installation stopped: " + error.Message; }
        finally { busy = false; operation.Dispose(); operation = null; InstallButton.IsEnabled = complete || LicenseBox.IsChecked == true; ConsentPanel.IsEnabled = true; }
    }

    /// <summary>
    /// Runs in two stages. Without a parent ID, it refuses if the application is running, copies
    /// this executable to a fresh stage-{guid} folder under the data directory's Installer folder,
    /// starts that copy as the worker with this process ID, and exits. The worker, started with a
    /// parent ID, waits up to 20 seconds for the parent, then removes the installation and reports
    /// it.
    /// </summary>
    private async Task RemoveAsync()
    {
        busy = true; InstallButton.IsEnabled = false;
        try
        {
            if (uninstallParent is null)
            {
                if (registration.IsRunning(layout)) throw new IOException("Close ZALDEREN Phone Sync before uninstalling it.");
                // Put the uninstall program outside Program Files, then wait
                // for Windows' Apps list to close its own process and handles.
                var tempRoot = Path.Combine(layout.DataDirectory, "Installer", "stage-" + Guid.NewGuid().ToString("N"));
                Paths.Inside(Path.Combine(layout.DataDirectory, "Installer"), tempRoot);
                Paths.RejectLinks(tempRoot); Directory.CreateDirectory(tempRoot);
                var temp = Path.Combine(tempRoot, Path.GetFileName(layout.SetupPath));
                File.Copy(Environment.ProcessPath!, temp);
                Process.Start(new ProcessStartInfo(temp) { UseShellExecute = false,
                    ArgumentList = { "--uninstall-worker", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) } });
                busy = false; Application.Current.Shutdown(); return;
            }
            // The worker must itself run from inside the Installer folder, where the first stage
            // copies it.
            Paths.Inside(Path.Combine(layout.DataDirectory, "Installer"), Environment.ProcessPath!);
                        try
            {
                using var parent = Process.GetProcessById(uninstallParent.Value);
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await parent.WaitForExitAsync(deadline.Token);
            }
            catch (ArgumentException) { }
            InstallEngine.Uninstall(layout, registration);
            await InstallationReportingForSetup.RecordAsync("uninstalled", DateTimeOffset.UtcNow, CancellationToken.None);
            Progress.Value = 100; Heading.Text = "ZALDEREN Phone Sync was removed."; StatusText.Text = "Your media archives and device files were not changed.";
            complete = true; InstallButton.Content = "Done"; InstallButton.IsEnabled = true;
        }
        catch (Exception error) { StatusText.Text = "Uninstall stopped: " + error.Message; InstallButton.IsEnabled = true; }
        finally { busy = false; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While busy, Cancel requests cancellation instead of closing; during uninstall no
        // CancellationTokenSource exists, so only the status text changes.
        if (busy) { operation?.Cancel(); StatusText.Text = "Canceling safely…"; return; }
        Close();
    }

    /// <summary>
    /// Closing is refused while busy and cancellation is requested; the user closes again once the
    /// operation has stopped.
    /// </summary>
    private void Closing_Window(object? sender, CancelEventArgs e)
    {
        if (busy)
        {
            e.Cancel = true;
            operation?.Cancel();
            StatusText.Text = "Stopping the current operation before closing…";
        }
    }
}
