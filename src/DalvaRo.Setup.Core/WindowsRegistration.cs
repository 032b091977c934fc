/*
 * Adds and removes a per-user Windows install. Register deletes shortcuts left under legacy names,
 * creates Start menu shortcuts (and a desktop one if asked) through the WScript.Shell COM object,
 * and writes an Uninstall entry under HKCU. Unregister removes those shortcuts, deletes the Start
 * menu folder only if it is then empty, and deletes the registry key. IsRunning checks a named
 * mutex first, then falls back to comparing running processes by executable path. Every method
 * takes its paths from the same InstallLayout, and the constructor's names set the shortcut file
 * names, the registry subkey and the mutex.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace DalvaRo.Setup;

public interface IInstallRegistration
{
    bool IsRunning(InstallLayout layout);
    void Register(InstallLayout layout, string version, bool desktopShortcut);
    void Unregister(InstallLayout layout);
}

[SupportedOSPlatform("windows")]
public sealed class WindowsRegistration : IInstallRegistration
{
    private readonly string displayName;
    private readonly string registryName;
    private readonly string mutexName;

    public WindowsRegistration(string displayName = "ZALDEREN Phone Sync", string registryName = "DalvaRo", string mutexName = @"Local\CymeDex.SamsungSync")
    { this.displayName = displayName; this.registryName = registryName; this.mutexName = mutexName; }

    /// <summary>
    /// Lives under the current user's Uninstall list, so the entry is visible for this user only.
    /// </summary>
    private string Key => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + registryName;

    public bool IsRunning(InstallLayout layout)
    {
        // An existing mutex counts as running; the opened handle is disposed at once so it is not
        // held.
        try { using var mutex = Mutex.OpenExisting(mutexName); return true; }
        catch (WaitHandleCannotBeOpenedException) { }
        // Processes are found by file name, then their full paths are compared case-insensitively,
        // so a same-named executable in another folder does not count. A process whose main module
        // can't be read is skipped, and each Process is disposed.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(layout.ApplicationPath)))
        {
            try { if (Path.GetFullPath(process.MainModule!.FileName!).Equals(Path.GetFullPath(layout.ApplicationPath), StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            finally { process.Dispose(); }
        }
        return false;
    }

    public void Register(InstallLayout layout, string version, bool desktopShortcut)
    {
        foreach (var obsolete in new[] { "Samsung Sync", "Samsung Sync Admin" })
        {
            // Legacy cleanup runs only for these two registry names; with "DalvaRo" only the
            // "Samsung Sync" shortcuts are removed, and any other name removes none.
            if (registryName == "DalvaRo" && obsolete == "Samsung Sync" || registryName == "DalvaRoAdmin" && obsolete == "Samsung Sync Admin")
                foreach (var path in new[] { Path.Combine(layout.StartMenuDirectory, obsolete + ".lnk"), Path.Combine(layout.StartMenuDirectory, "Uninstall " + obsolete + ".lnk"), Path.Combine(layout.DesktopDirectory, obsolete + ".lnk") })
                    if (File.Exists(path)) File.Delete(path);
        }
        Directory.CreateDirectory(layout.StartMenuDirectory);
        CreateShortcut(Path.Combine(layout.StartMenuDirectory, displayName + ".lnk"), layout.ApplicationPath);
        CreateShortcut(Path.Combine(layout.StartMenuDirectory, "Uninstall " + displayName + ".lnk"), layout.SetupPath, "--uninstall");
        if (desktopShortcut) CreateShortcut(Path.Combine(layout.DesktopDirectory, displayName + ".lnk"), layout.ApplicationPath);
        // CreateSubKey opens an existing key, so registering again overwrites the values in place.
        using var key = Registry.CurrentUser.CreateSubKey(Key)!;
        key.SetValue("DisplayName", displayName); key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "CymeDex"); key.SetValue("DisplayIcon", layout.ApplicationPath);
        key.SetValue("InstallLocation", layout.ApplicationDirectory); key.SetValue("URLInfoAbout", "https://adlsoftware.example/");
        key.SetValue("UninstallString", $"\"{layout.SetupPath}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        // Size is in kilobytes, clamped to int: 3,145,728 + 1,048,576 bytes gives 4096.
        // FileInfo.Length throws if either file is missing, so both must exist first.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, (new FileInfo(layout.ApplicationPath).Length + new FileInfo(layout.SetupPath).Length) / 1024), RegistryValueKind.DWord);
    }

    public void Unregister(InstallLayout layout)
    {
        foreach (var path in new[] { Path.Combine(layout.StartMenuDirectory, displayName + ".lnk"), Path.Combine(layout.StartMenuDirectory, "Uninstall " + displayName + ".lnk"), Path.Combine(layout.DesktopDirectory, displayName + ".lnk") })
            if (File.Exists(path)) File.Delete(path);
        // Only an empty folder is deleted, so unrelated files placed there survive.
        if (Directory.Exists(layout.StartMenuDirectory) && !Directory.EnumerateFileSystemEntries(layout.StartMenuDirectory).Any()) Directory.Delete(layout.StartMenuDirectory);
        // Passing false means a missing key does not throw, so Unregister can run repeatedly.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    private static void CreateShortcut(string link, string target, string arguments = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut service is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(link);
        // IconLocation ",0" selects the target's first icon; the finally releases both COM objects
        // even if Save throws.
        try { shortcut.TargetPath = target; shortcut.Arguments = arguments; shortcut.WorkingDirectory = Path.GetDirectoryName(target); shortcut.IconLocation = target + ",0"; shortcut.Description = "ZALDEREN Phone Sync — CymeDex"; shortcut.Save(); }
        finally { Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
    }
}
