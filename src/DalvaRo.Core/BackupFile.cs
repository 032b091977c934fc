/*
 * Record for one backed-up file with its relative path, category, size, hash and modified time;
 * the display labels are computed and left out of JSON.
 */
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

public sealed record BackupFile(
    string Id,
    string RelativePath,
    BackupCategory Category,
    long Size,
    string Sha256,
    DateTimeOffset? Modified)
{
    [JsonIgnore] public string Path => RelativePath;
    [JsonIgnore] public string SizeLabel => MediaTypes.SizeLabel(Size);
    [JsonIgnore] public string ModifiedLabel => Modified?.ToLocalTime().ToString("g") ?? "";
}
