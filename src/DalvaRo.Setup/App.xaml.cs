/*
 * Routes the setup executable's command-line modes: a payload hash check that exits at once, a
 * single-instance guard around every mode except UI rendering, an unattended background update,
 * and the setup window for install, uninstall or screenshot rendering. The named mutex taken here
 * stays held until OnExit, which releases it only if this process acquired it.
 */
using DalvaRo.Updates;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;

namespace DalvaRo.Setup;

public partial class App : Application
{
    private Mutex? instance;
    private bool ownsInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hashes the embedded payload with SHA-256 and compares its lowercase hex to the argument,
        // ignoring case. The exit code is 0 on a match and 3 on a mismatch or a missing resource,
        // because a null hash never equals the argument.
        if (e.Args.Length == 2 && e.Args[0] == "--verify-payload")
        {
            using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("SamsungSync.Payload.exe");
            var hash = payload is null ? null : Convert.ToHexStringLower(SHA256.HashData(payload));
            Shutdown(string.Equals(hash, e.Args[1], StringComparison.OrdinalIgnoreCase) ? 0 : 3);
            return;
        }
        if (e.Args.Length == 0 || e.Args[0] != "--render-ui")
        {
            instance = new Mutex(false, SetupProduct.MutexName);
            try
            {
                var waitForUninstallParent = e.Args.Contains("--uninstall-worker");
                // The uninstall worker waits up to 20 seconds because the process that launched it
                // holds this mutex until it exits.
                ownsInstance = instance.WaitOne(waitForUninstallParent ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                ownsInstance = true;
            }
            if (!ownsInstance)
            {
                if (!e.Args.Contains("--background-update")) MessageBox.Show("Samsung Sync Setup is already open.", "Samsung Sync Setup");
                Shutdown(2);
                return;
            }
        }
        if (e.Args.Length == 2 && e.Args[0] == "--background-update")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await BackgroundInstall.RunAsync(e.Args[1]));
            return;
        }
        if (e.Args.Length != 0 && e.Args[0] is not ("--render-ui"
            or "--uninstall" or "--uninstall-worker"))
        {
            Shutdown(2);
            return;
        }
        new SetupWindow(e.Args).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (ownsInstance) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}
