namespace DalvaRo.Core;

/// <summary>A USB file-transfer (MTP) session: paths rooted at "/" with storage volumes as first-level folders.</summary>
public interface IMtpConnection
{
    PhoneDevice Device { get; }
    Task<IReadOnlyList<MtpObject>> ChildrenAsync(string path, CancellationToken ct);
    Task<MtpObject> FileAsync(string path, CancellationToken ct);
    Task<byte[]> ThumbnailAsync(string path, CancellationToken ct);
    Task<Stream> OpenReadAsync(string path, CancellationToken ct);
    Task DeleteFileAsync(string path, string expectedObjectId, CancellationToken ct);
}

/// <summary>An MTP session that can be reopened for the same device after a driver failure.</summary>
public interface IMtpSessionRecovery
{
    Task<bool> ReopenAsync(CancellationToken ct);
}

/// <summary>Writes a restored backup file to the phone.</summary>
public interface IMtpBackupWriter
{
    Task UploadBackupFileAsync(string localFile, string destination, CancellationToken ct, IProgress<StorageProgress>? progress = null);
}
