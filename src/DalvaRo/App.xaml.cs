using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace DalvaRo.Desktop;

public partial class App : System.Windows.Application
{
    private Mutex? instance;
    private bool ownsInstance;
    private bool handlingFatal;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Isolated native-device worker. This mode runs before any WPF setup
        // (no Mutex, no window).
        if (e.Args.Length == 3
            && e.Args[0] == "--mtp-worker"
            && int.TryParse(e.Args[2], out var mtpParent))
        {
            try { MtpWorkerHost.RunBlocking(e.Args[1], mtpParent); }
            catch
            {
                // Keeping the failure out of Application.Startup avoids the
                // normal WPF crash dialogs in a headless child process.
            }
            Environment.Exit(0);
            return;
        }

        base.OnStartup(e);

        StartupOptions options;
        try
        {
            options = StartupOptions.Parse(e.Args);
        }
        catch (ArgumentException exception)
        {
            System.Windows.MessageBox.Show(exception.Message,
                "ZALDEREN Phone Sync");
            Shutdown(2);
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            // A transfer/model fault can recur while its controls re-render.
            // Only the first one is handled; later ones are suppressed.
            if (handlingFatal)
            {
                return;
            }
            handlingFatal = true;
            // Ask active transfers to stop, then leave the process in the
            // fatal state.
            foreach (var window in Windows.OfType<MainWindow>().ToArray())
            {
                window.StopAfterFatalError();
            }

            try
            {
                Directory.CreateDirectory(AppSettings.DataDirectory);
                var log = Path.Combine(AppSettings.DataDirectory, "errors.log");
                File.AppendAllText(
                    log,
                    $"{DateTimeOffset.Now} {args.Exception}{Environment.NewLine}");
            }
            catch (Exception logFailure) when (
                logFailure is IOException or UnauthorizedAccessException)
            {
                // Preserve the original error dialog even when logging is
                // temporarily unavailable.
            }
            if (options.RenderPath is null)
            {
                System.Windows.MessageBox.Show(
                    "ZALDEREN Phone Sync stopped an unexpected error. Check transfer history before retrying any cleanup.\n\n"
                    + args.Exception.Message,
                    "ZALDEREN Phone Sync",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            Shutdown(1);
        };

        if (options.ExportBrandPath is not null)
        {
            BrandExport.Export(options.ExportBrandPath);
            Shutdown();
            return;
        }
        if (options.ConnectToDevices)
        {
            instance = new Mutex(initiallyOwned: true,
                @"Local\CymeDex.SamsungSync", out ownsInstance);
            if (!ownsInstance)
            {
                foreach (var existing in Process.GetProcessesByName(
                             Process.GetCurrentProcess().ProcessName))
                {
                    if (existing.Id != Environment.ProcessId
                        && existing.MainWindowHandle != IntPtr.Zero)
                    {
                        _ = ShowWindowAsync(existing.MainWindowHandle, 9);
                        _ = SetForegroundWindow(existing.MainWindowHandle);
                        break;
                    }
                }
                Shutdown();
                return;
            }
        }

        if (options.RenderPath is not null)
        {
            // Directories normally already exist. Create for custom paths.
            var renderDirectory = Path.GetDirectoryName(options.RenderPath);
            if (!string.IsNullOrEmpty(renderDirectory))
            {
                Directory.CreateDirectory(renderDirectory);
            }

            // A snapshot is also the fixture used to verify that every binding
            // resolves. WPF records missing/mismatched property paths here
            // instead of raising an exception on a button click.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level =
                SourceLevels.Warning;
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(
                new TextWriterTraceListener(Path.ChangeExtension(options.RenderPath, ".bindings.log")));
        }

        new MainWindow(options.RenderPath, options.View, options.ReportPath).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (ownsInstance)
        {
            instance?.ReleaseMutex();
        }
        instance?.Dispose();
        base.OnExit(e);
    }
}
