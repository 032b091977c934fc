/*
 * Immutable records describing a backup: manifest metadata, device, status, file list and issues.
 */
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

public sealed record BackupManifest(
    int Format,
    string Id,
    DateTimeOffset CreatedAt,
    PhoneDevice Device,
    string Status,
    List<BackupFile> Files,
    List<BackupIssue> Issues);

public sealed record BackupIssue(string Path, string Detail)
{
    /// <summary>
    /// Category and Message only alias Path and Detail; JsonIgnore keeps each value from being
    /// serialized twice.
    /// </summary>
    [JsonIgnore] public string Category => Path;
    [JsonIgnore] public string Message => Detail;
}
