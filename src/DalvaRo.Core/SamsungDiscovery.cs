/*
 * Lists the devices that adb reports, then reads each ready device's system properties to build
 * PhoneDevice records for Android phones and tablets. Devices that are skipped or fail become
 * readable notices instead of errors, so one bad device does not hide the others. Property output
 * is parsed by ParseProperties, which DiscoverAsync calls once per device.
 */
using System.Globalization;
using System.IO;
namespace DalvaRo.Core;

public sealed class SamsungDiscovery
{
    private readonly ICommandRunner _runner;
    public SamsungDiscovery(ICommandRunner runner) => _runner = runner;

    public async Task<(IReadOnlyList<PhoneDevice> Devices, string Notice)> DiscoverAsync(string adb, CancellationToken ct)
    {
        var list = await _runner.RunAsync(adb, ["devices", "-l"], TimeSpan.FromSeconds(25), ct);
        // A failed listing aborts the whole discovery, unlike per-device failures below.
        if (list.ExitCode != 0) throw new IOException("ADB could not list devices: " + list.Error.Trim());
        var devices = new List<PhoneDevice>();
        var notices = new List<string>();
        foreach (var line in list.Output.Split('\n'))
        {
            // A null separator array splits on any whitespace and drops empty entries, so a
            // trailing carriage return never becomes a field.
            var fields = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // Skips the header line and adb daemon status lines, which start with an asterisk.
            if (fields.Length < 2 || line.StartsWith("List of devices", StringComparison.Ordinal) || line.StartsWith('*')) continue;
            var serial = fields[0];
            // Emulators, network serials containing a colon and mDNS-style names are excluded.
            if (serial.StartsWith("emulator-", StringComparison.Ordinal) || serial.Contains(':') || serial.Contains("._adb", StringComparison.OrdinalIgnoreCase)) continue;
            if (fields[1] == "unauthorized") { notices.Add($"{serial}: unlock your phone or tablet and approve USB debugging for this computer."); continue; }
            if (fields[1] != "device") { notices.Add($"{serial} is {fields[1]}. Check the USB connection."); continue; }
            try
            {
                var props = await _runner.RunAsync(adb, ["-s", serial, "shell", "getprop"], TimeSpan.FromSeconds(15), ct);
                if (props.ExitCode != 0) throw new IOException("Could not read device information.");
                var p = ParseProperties(props.Output);
                // Missing keys read as an empty string, so later checks never see null.
                string P(string key) => p.GetValueOrDefault(key, "").Trim();
                var types = P("ro.build.characteristics").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (types.Any(t => new[] { "watch", "tv", "automotive" }.Contains(t, StringComparer.OrdinalIgnoreCase)))
                { notices.Add($"{serial}: this app manages Android phones and tablets."); continue; }
                // A device listing both tablet and phone is treated as a tablet.
                var form = types.Contains("tablet", StringComparer.OrdinalIgnoreCase) ? SamsungFormFactor.Tablet
                    : types.Contains("phone", StringComparer.OrdinalIgnoreCase) ? SamsungFormFactor.Phone
                    : SamsungFormFactor.Unknown;
                // Falls back to the model field of the listing, for example model:Galaxy_Tab
                // becomes Galaxy Tab.
                var model = P("ro.product.model"); if (string.IsNullOrWhiteSpace(model)) model = fields.FirstOrDefault(f => f.StartsWith("model:", StringComparison.Ordinal))?[6..].Replace('_', ' ') ?? "Android device";
                // NumberStyles.None rejects signs and spaces, so anything but plain digits gives a
                // null SDK level.
                int? sdk = int.TryParse(P("ro.build.version.sdk"), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : null;
                devices.Add(new PhoneDevice(serial, model, P("ro.product.manufacturer") is { Length: > 0 } mk ? mk : P("ro.product.brand"), form, P("ro.build.version.release"), sdk, PhoneTransport.Adb, PhonePlatform.Android));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or TimeoutException) { notices.Add($"{serial}: {ex.Message} Other connected devices can still be selected."); }
        }
        return (devices, string.Join(" ", notices));
    }

    public static Dictionary<string, string> ParseProperties(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            var split = t.IndexOf("]: [", StringComparison.Ordinal);
            // A line such as [ro.product.model]: [SM-X] yields the key ro.product.model and the
            // value SM-X, and a repeated key keeps its last value.
            if (split >= 1 && t.StartsWith('[') && t.EndsWith(']')) values[t[1..split]] = t[(split + 4)..^1];
        }
        return values;
    }
}
