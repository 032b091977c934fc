/*
 * Holds the installer's data records: a layout that builds the executable, setup, adb and manifest
 * paths from four base folders, plus records for progress, the USB tools result, the JSON manifest
 * of an installed application and the install outcome. Current builds a per-user layout from the
 * local application data, desktop and Start Menu programs folders.
 */
using System.Text.Json.Serialization;

namespace DalvaRo.Setup;

public record InstallLayout(
    string ApplicationDirectory,
    string DataDirectory,
    string DesktopDirectory,
    string StartMenuDirectory,
    string ProductName = "DalvaRo",
    string InstallerName = "Samsung Sync Setup.exe")
{
    public const string Product = "DalvaRo";

    /// <summary>
    /// With the default ProductName this resolves under local app data to
    /// Programs\DalvaRo\DalvaRo.exe.
    /// </summary>
    public string ApplicationPath => Path.Combine(ApplicationDirectory, ProductName + ".exe");
    public string SetupPath => Path.Combine(ApplicationDirectory, InstallerName);
    /// <summary>
    /// adb is placed under DataDirectory, not ApplicationDirectory.
    /// </summary>
    public string AdbPath => Path.Combine(DataDirectory, "Tools", "platform-tools", "adb.exe");
    public string ManifestPath => Path.Combine(ApplicationDirectory, "install-manifest.json");

    public static InstallLayout Current
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A new layout is built on each read; the Start Menu folder gets a Product subfolder
            // but the desktop does not.
            return new InstallLayout(
                Path.Combine(local, "Programs", Product),
                Path.Combine(local, Product),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product));
        }
    }
}

public record InstallProgress(int Percent, string Message);

public record UsbToolsResult(string Path, string Version, string ArchiveSha256);

/// <summary>
/// JsonPropertyName fixes camelCase keys whatever naming policy the serializer uses.
/// </summary>
public record InstalledApplication(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("applicationPath")] string ApplicationPath,
    [property: JsonPropertyName("applicationSha256")] string ApplicationSha256,
    [property: JsonPropertyName("usbToolsPath")] string UsbToolsPath,
    [property: JsonPropertyName("usbToolsVersion")] string UsbToolsVersion,
    [property: JsonPropertyName("usbArchiveSha256")] string UsbArchiveSha256,
    [property: JsonPropertyName("installedAt")] DateTimeOffset InstalledAt,
    [property: JsonPropertyName("firstInstalledAt")] DateTimeOffset? FirstInstalledAt = null);

public record InstallResult(InstalledApplication Application, IReadOnlyList<string> Warnings);
