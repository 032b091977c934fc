/*
 * Finds an adb executable and passes device discovery to SamsungDiscovery. Resolve builds an
 * ordered list of candidate paths and returns the first one that exists on disk. DiscoverAsync
 * uses the supplied command runner, or a new ProcessCommandRunner when none is given.
 */
namespace DalvaRo.Core;

public static class AdbTools
{
    public static string InstalledToolsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalvaRo", "Tools",
        "platform-tools", "adb.exe");

    public static string? Resolve(string configured)
    {
        // The order sets priority: a configured path wins, then the per-user tools folder, then a
        // copy beside the app, then the default SDK folder. A null or blank configured value is
        // skipped at the final check.
        var candidates = new List<string?>
        {
            configured,
            InstalledToolsPath,
            Path.Combine(AppContext.BaseDirectory, "platform-tools", "adb.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe")
        };
        foreach (var name in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            var root = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "platform-tools", "adb.exe"));
        }
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Quotes are trimmed from each PATH entry, and blank entries are dropped, so an unset PATH
        // adds nothing.
        candidates.AddRange(path.Split(Path.PathSeparator).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.Combine(p.Trim('"'), "adb.exe")));
        // Returns null when no candidate exists.
        return candidates.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
    }

    public static Task<(IReadOnlyList<PhoneDevice> Devices, string? Remedy)> DiscoverAsync(string adb, CancellationToken ct, ICommandRunner? runner = null)
        => new SamsungDiscovery(runner ?? new ProcessCommandRunner()).DiscoverAsync(adb, ct);
}
