/*
 * Checks that the USB tools archive is extracted only when every entry sits inside platform-tools,
 * no entry is a link, no path climbs out, and adb.exe is present. Each test builds its archive in
 * a temporary folder and tags every entry with Unix mode bits.
 */
using System.IO.Compression;
using DalvaRo.Setup;

namespace DalvaRo.Tests.Setup;

public sealed class ExtractToolsTests : IDisposable
{
    private readonly TempLayout temp = new();

    private string Zip(string name, params (string Entry, int Mode)[] entries)
    {
        string path = Path.Combine(temp.Root, name + ".zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (entry, mode) in entries)
            {
                var item = zip.CreateEntry(entry);
                // Unix mode bits are stored in the upper 16 bits of ExternalAttributes; the link
                // case puts the symbolic-link file type there.
                item.ExternalAttributes = mode << 16;
                using var writer = new StreamWriter(item.Open());
                writer.Write("content of " + entry);
            }
        return path;
    }

    /// <summary>
    /// The three files a complete archive holds; the missing-adb case uses only the last two.
    /// </summary>
    private static readonly (string, int)[] Tools =
        [("platform-tools/adb.exe", 0x81ED), ("platform-tools/AdbWinApi.dll", 0x81A4), ("platform-tools/AdbWinUsbApi.dll", 0x81A4)];

    [Fact]
    public async Task Platform_tools_zip_extracts()
    {
        string destination = Path.Combine(temp.Root, "ok");
        // The extra lib64 entry shows that subfolders under platform-tools are extracted too.
        await Paths.ExtractToolsAsync(Zip("ok", [.. Tools, ("platform-tools/lib64/libc++.so", 0x81A4)]), destination, CancellationToken.None);
        Assert.Equal("content of platform-tools/adb.exe", File.ReadAllText(Path.Combine(destination, "platform-tools", "adb.exe")));
        Assert.True(File.Exists(Path.Combine(destination, "platform-tools", "lib64", "libc++.so")));
    }

    /// <summary>
    /// Each case breaks one rule. The escaping entry comes before every valid file, so it is met
    /// first.
    /// </summary>
    [Theory]
    [InlineData("outside", "Unexpected USB tools archive layout.")]
    [InlineData("escape", "An installation path escaped its intended folder.")]
    [InlineData("link", "Linked archive entries are not permitted.")]
    [InlineData("noadb", "The USB tools archive is missing adb.exe.")]
    public async Task Unsafe_or_incomplete_archives_are_refused(string kind, string message)
    {
        (string, int)[] entries = kind switch
        {
            "outside" => [.. Tools, ("readme.txt", 0x81A4)],
            "escape" => [("platform-tools/../../evil.exe", 0x81A4), .. Tools],
            "link" => [.. Tools, ("platform-tools/fastboot.exe", 0xA1FF)],
            _ => Tools[1..],
        };
        string destination = Path.Combine(temp.Root, kind);
        // The refusal is expected as an IOException carrying the exact message for its rule.
        var error = await Assert.ThrowsAsync<IOException>(() => Paths.ExtractToolsAsync(Zip(kind, entries), destination, CancellationToken.None));
        Assert.Equal(message, error.Message);
        // From destination Root/escape, the entry platform-tools/../../evil.exe resolves to
        // Root/evil.exe, so this checks that nothing was written outside before the refusal.
        Assert.False(File.Exists(Path.Combine(temp.Root, "evil.exe")));
    }

    public void Dispose() => temp.Dispose();
}
