/*
 * Turns the text output read from the paired phone into a DeviceTelemetry record. Each line is
 * checked in turn: a name marker makes the next line the device name, lines before the storage
 * marker are read as "key: value" battery fields, and lines after it are searched for a row of
 * block counts. Anything missing or failing a check stays null.
 */
namespace DalvaRo.Core;

/// <summary>Dados seguros lidos apenas no celular pareado (nunca identidade/IMEI).</summary>
public record DeviceTelemetry(
    int? BatteryPercent, bool? Charging,
    long? TotalBytes, long? AvailableBytes, DateTimeOffset ReadAt,
    string? DeviceName = null);

public static class DeviceTelemetryParser
{
    public static DeviceTelemetry Parse(string text)
    {
        int? level = null; int? scale = null; int? status = null;
        long? total = null; long? free = null;
        bool nameNext = false;
        bool inDf = false; string? name = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line == "__ZALDEREN_NAME__") { nameNext = true; continue; }
            if (line == "__ZALDEREN_BATTERY__") { nameNext = false; continue; }
            // The line after the name marker is always consumed, but it is kept only when it is 1
            // to 128 characters long and not the literal text "null".
            if (nameNext) { nameNext = false; if (line.Length > 0 && line.Length <= 128 && line != "null") name = line; continue; }
            if (line == "__ZALDEREN_STORAGE__") { inDf = true; continue; }
            if (!inDf)
            {
                var p = line.Split(':', 2, StringSplitOptions.TrimEntries);
                if (p.Length == 2 && int.TryParse(p[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var n))
                    switch (p[0]) { case "level": level = n; break; case "scale": scale = n; break; case "status": status = n; break; }
                continue;
            }
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Slides a four-field window to find three unsigned integers followed by a field
            // ending in '%'.
            for (var i = 0; i + 3 < f.Length; i++)
            {
                if (long.TryParse(f[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var blocks)
                    && long.TryParse(f[i + 1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var usedBlocks)
                    && long.TryParse(f[i + 2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var available)
                    && f[i + 3].EndsWith('%'))
                {
                    // A row that fails these bounds ends the search on this line and keeps any
                    // earlier values.
                    if (blocks <= 0 || available < 0 || available > blocks || blocks > 9_007_199_254_740_991L) break;
                    // Block counts are multiplied by 1024, so 100 blocks give 102400 bytes. A
                    // later matching line overwrites these values.
                    total = blocks * 1024; free = available * 1024; break;
                }
            }
        }
        // For example, level 37 with scale 50 gives 74.
        int? percent = level is >= 0 && scale is > 0 && level <= scale
            ? (int)Math.Round(100.0 * level.Value / scale.Value) : null;
        // Status 2 or 5 means charging, 3 or 4 means not charging, and any other value gives null.
        bool? charging = status is 2 or 5 ? true : status is 3 or 4 ? false : null;
        return new DeviceTelemetry(percent, charging, total, free, DateTimeOffset.UtcNow, name);
    }
}
