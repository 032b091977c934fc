using DalvaRo.Setup;

namespace DalvaRo.Tests.Setup;

/// <summary>Temporary folder tree standing in for %LOCALAPPDATA%, the desktop and the Start menu.</summary>
public sealed class TempLayout : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dalvaro-setup-").FullName;
    public InstallLayout Layout => new(Path.Combine(Root, "Programs", "DalvaRo"), Path.Combine(Root, "Data"), Path.Combine(Root, "Desktop"), Path.Combine(Root, "StartMenu"));
    public void Dispose() { try { Directory.Delete(Root, recursive: true); } catch (IOException) { } }
}

/// <summary>USB tools step without the Google download: reports a fixed adb.</summary>
public sealed class FakeUsbTools : IUsbToolsInstaller
{
    public Task<UsbToolsResult> EnsureAsync(InstallLayout layout, IProgress<InstallProgress> progress, CancellationToken ct) =>
        Task.FromResult(new UsbToolsResult(layout.AdbPath, "Android Debug Bridge version 1.0.41", new string('a', 64)));
}

/// <summary>Shell shortcuts and the uninstall registry entry, recorded instead of written.</summary>
public sealed class FakeRegistration : IInstallRegistration
{
    public bool Running { get; set; }
    public List<string> Calls { get; } = [];
    public bool IsRunning(InstallLayout layout) => Running;
    public void Register(InstallLayout layout, string version, bool desktopShortcut) => Calls.Add($"register {version} {desktopShortcut}");
    public void Unregister(InstallLayout layout) => Calls.Add("unregister");
}
