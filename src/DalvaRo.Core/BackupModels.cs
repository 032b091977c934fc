/*
 * Backup records: an item to copy with its source, relative path and optional expected hash; an
 * inventory of items with warnings; and a progress observation with counts and byte totals.
 */
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

public sealed record BackupItem(
    string Source,
    string RelativePath,
    BackupCategory Category,
    long Size,
    string Identity,
    DateTimeOffset? Modified,
    string? ExpectedSha256 = null)
{
    [JsonIgnore] public string Path => Source;
    [JsonIgnore] public string SizeLabel => MediaTypes.SizeLabel(Size);
    [JsonIgnore] public string ModifiedLabel => Modified?.ToLocalTime().ToString("g") ?? "";
}

public sealed record BackupInventory(IReadOnlyList<BackupItem> Items, IReadOnlyList<string> Warnings);

public sealed record BackupObservation(string Message, int Completed, int Total, long Bytes = 0, long TotalBytes = 0);
