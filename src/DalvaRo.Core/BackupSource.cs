namespace DalvaRo.Core;

/// <summary>What a backup holds; the folder a file goes to in the backup is named after it.</summary>
public enum BackupCategory { Contacts, Calendars, Apps, Notes, Documents, Recordings, CallRecordings = Recordings }

/// <summary>Files on a device that can be put into an encrypted backup.</summary>
public interface IBackupSource
{
    PhoneDevice Device { get; }
    Task<BackupInventory> ScanAsync(CancellationToken ct);
    Task ValidateAsync(BackupItem item, CancellationToken ct);
    Task<Stream> OpenAsync(BackupItem item, CancellationToken ct);
}

/// <summary>What the last backup scan could not cover.</summary>
public interface IBackupCoverage
{
    IReadOnlyList<string> Warnings { get; }
}
