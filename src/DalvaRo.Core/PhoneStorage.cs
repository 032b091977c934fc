namespace DalvaRo.Core;

/// <summary>Media found on the phone; IsComplete is false when some folders could not be read.</summary>
public sealed record ScanResult(IReadOnlyList<MediaFile> Files, IReadOnlyList<string> Warnings, bool IsComplete);

/// <summary>Bytes done of one device read, copy or removal check.</summary>
public sealed record StorageProgress(long Bytes, long TotalBytes);

/// <summary>The file being worked on and the fraction of its work done.</summary>
public sealed record FileActivity(string Name, string Step, long Bytes, long TotalBytes, double Fraction);

/// <summary>Progress of an archive or cleanup run.</summary>
public sealed record SyncProgress(int Completed, int Total, string Message, int VerifiedFiles, long VerifiedBytes, FileActivity? Activity, int FailedFiles);

/// <summary>A phone's shared media storage: scan, fingerprint, copy and verified removal.</summary>
public interface IPhoneStorage
{
    PhoneDevice Device { get; }
    Task<ScanResult> ScanAsync(CancellationToken ct);
    Task<Fingerprint> FingerprintAsync(string remotePath, CancellationToken ct);
    Task CopyAsync(string remotePath, string destination, CancellationToken ct);
    Task RemoveVerifiedAsync(string remotePath, Fingerprint expected, CancellationToken ct);
}

/// <summary>Phone storage that reports byte progress for its long reads.</summary>
public interface IPhoneStorageProgress
{
    Task<Fingerprint> FingerprintWithProgressAsync(string path, IProgress<StorageProgress>? progress, CancellationToken ct);
    Task CopyWithProgressAsync(string path, string destination, IProgress<StorageProgress>? progress, CancellationToken ct);
    Task RemoveWithProgressAsync(string path, Fingerprint expected, IProgress<StorageProgress>? progress, CancellationToken ct);
}

/// <summary>Phone storage that can reopen its connection and confirm a complete inventory.</summary>
public interface IPhoneConnectionRecovery
{
    Task<bool> RecoverAsync(CancellationToken ct);
}

/// <summary>Phone storage that can reopen its connection before a rescan.</summary>
public interface IPhoneInventoryRecovery
{
    Task<bool> ReopenForScanAsync(CancellationToken ct);
}

/// <summary>Battery and storage readings of the connected device.</summary>
public interface IDeviceTelemetry
{
    Task<DeviceTelemetry> ReadTelemetryAsync(CancellationToken ct);
}

/// <summary>Runs an external program (adb) and returns its exit code and output.</summary>
public interface ICommandRunner
{
    Task<CommandResult> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);
}

/// <summary>Durable record of a phone's Stay awake setting changed by this app, for restoring after a crash.</summary>
public interface IPhoneAwakeJournal
{
    Task<PhoneAwakeRecord?> LoadAsync(string serial, CancellationToken ct);
    Task SaveAsync(PhoneAwakeRecord record, CancellationToken ct);
    Task ClearAsync(string serial, CancellationToken ct);
}

/// <summary>The phone stopped responding or disconnected; saved progress stays valid.</summary>
public class PhoneUnavailableException : IOException
{
    public PhoneUnavailableException(string message) : base(message) { }
    public PhoneUnavailableException(string message, Exception inner) : base(message, inner) { }

    /// <summary>True when the exception or one of its inner exceptions is a PhoneUnavailableException.</summary>
    public static bool IsUnavailable(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            if (current is PhoneUnavailableException) return true;
        return false;
    }
}

/// <summary>The phone is connected but does not give access to its storage.</summary>
public sealed class PhoneStorageAccessException(string message) : IOException(message);
