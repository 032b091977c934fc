/*
 * Builds archive destination paths for phone media and guards them. Each path segment is cleaned
 * for Windows file naming, and the year and month folders come from a date in the file name, or
 * else from the file's modified time. The finished path must stay under the archive root, and
 * RejectReparsePoints refuses any path whose ancestors include a symbolic link or junction.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalvaRo.Core;

public static partial class ArchivePaths
{
    public static string SafeSegment(string text)
    {
        // Control characters and the characters Windows forbids in names become underscores, so
        // "a:b" becomes "a_b".
        string value = new(text.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        value = value.Trim();
        value = value.TrimEnd('.');
        // Trailing dots are already stripped, so a name made only of dots or spaces ends up empty
        // here and becomes "unnamed".
        if (value is "" or "." or "..") value = "unnamed";
        var stem = value.Split('.')[0];
        // Only the part before the first dot is tested, so "con.txt" becomes "_con.txt" while
        // "icon.txt" is left alone.
        if (ReservedName().IsMatch(stem)) value = "_" + value;
        // The cut can leave a trailing dot, so dots are trimmed again.
        return value.Length <= 90 ? value : value[..90].TrimEnd('.');
    }

    [GeneratedRegex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();

    /// <summary>
    /// Matches a year from 1900 to 2099 followed by month and day, with optional - or _ between
    /// them and no digit on either side, so IMG_20230415_1200.jpg yields 2023, 04, 15.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])((?:19|20)[0-9]{2})[-_]?([01][0-9])[-_]?([0-3][0-9])(?![0-9])")]
    private static partial Regex FilenameDate();

    public static DateTimeOffset OrganizationDate(MediaFile file)
    {
        var match = FilenameDate().Match(file.Name);
        // TryParseExact rejects dates the regex lets through, such as month 13 or April 31, and
        // those fall back to Modified.
        if (match.Success &&
            DateTime.TryParseExact(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value,
                                   "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc));
        return file.Modified;
    }

    public static string Destination(string root, PhoneDevice device, MediaFile file)
    {
        var moment = OrganizationDate(file);
        var extension = Path.GetExtension(file.Name).ToLowerInvariant();
        var stem = SafeSegment(Path.GetFileNameWithoutExtension(file.Name));
        var path = Path.Combine(Path.GetFullPath(root),
                                SafeSegment(device.Model + "_" + device.Serial),
                                SafeSegment(file.Source),
                                moment.ToString("yyyy"), moment.ToString("MM"),
                                file.Kind == "Video" ? "Videos" : "Photos",
                                stem + "__" + file.Id + extension);
        AssertInside(root, path);
        return path;
    }

    public static void AssertInside(string root, string path)
    {
        // The appended separator stops a sibling such as C:\Archive2 from passing as inside
        // C:\Archive.
        string canonicalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The destination is outside the chosen archive folder.");
    }

    public static void RejectReparsePoints(string path)
    {
        // Walks up through each parent until GetDirectoryName returns null; parts that do not
        // exist yet are skipped.
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Choose a local folder without symbolic links or junctions.");
        }
    }
}
