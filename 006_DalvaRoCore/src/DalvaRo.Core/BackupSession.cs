namespace DalvaRo.Core;

public sealed record BackupFile(
    string Id,
    string RelativePath,
    BackupCategory Category,
    long Size,
    string Sha256,
    DateTimeOffset? Modified);
