using System.Text;
using DalvaRo.Core;

namespace DalvaRo.Tests.Fakes;

/// <summary>A phone over USB file transfer, held in memory: paths rooted at "/" with the storage volume as first folder.</summary>
public class InMemoryMtpConnection(PhoneDevice? device = null) : IMtpConnection, IMtpBackupWriter
{
    public static readonly DateTimeOffset Taken = new(2024, 5, 17, 10, 30, 0, TimeSpan.Zero);
    readonly Dictionary<string, (string Id, byte[] Data, DateTimeOffset Modified)> files = new(StringComparer.Ordinal);
    int next;

    public PhoneDevice Device { get; } = device ?? new("R5CT10ABCDE", "Galaxy S23", "samsung", SamsungFormFactor.Phone, "14", 34, PhoneTransport.FileTransfer);
    /// <summary>Folders whose listing fails (scan coverage incomplete).</summary>
    public HashSet<string> Unreadable { get; } = new(StringComparer.Ordinal);
    /// <summary>A path whose every request fails as a lost USB session.</summary>
    public string? Unplugged { get; set; }

    /// <summary>Adds or changes a file; a changed file keeps its object id, as on a phone.</summary>
    public void Put(string path, string text, DateTimeOffset? modified = null) =>
        files[path] = (files.TryGetValue(path, out var old) ? old.Id : "o" + ++next, Encoding.UTF8.GetBytes(text), modified ?? Taken);
    public bool Has(string path) => files.ContainsKey(path);
    public void Remove(string path) => files.Remove(path);
    public IReadOnlyCollection<string> Paths => files.Keys;

    void Check(string path)
    {
        if (path == Unplugged) throw new PhoneUnavailableException("The phone stopped providing data (0x80070141).");
    }

    public Task<IReadOnlyList<MtpObject>> ChildrenAsync(string path, CancellationToken ct)
    {
        Check(path);
        if (Unreadable.Contains(path)) throw new IOException("Access denied.");
        var prefix = path == "/" ? "/" : path + "/";
        var children = new Dictionary<string, MtpObject>(StringComparer.Ordinal);
        foreach (var (file, (id, data, modified)) in files.Where(f => f.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var slash = file.IndexOf('/', prefix.Length);
            var child = slash < 0 ? new MtpObject(id, file, false, data.Length, modified) : new MtpObject("d" + file[..slash], file[..slash], true, 0, null);
            children.TryAdd(child.Path, child);
        }
        return Task.FromResult<IReadOnlyList<MtpObject>>(children.Values.ToList());
    }

    public Task<MtpObject> FileAsync(string path, CancellationToken ct)
    {
        Check(path);
        return files.TryGetValue(path, out var f) ? Task.FromResult(new MtpObject(f.Id, path, false, f.Data.Length, f.Modified))
            : throw new FileNotFoundException("No such object on the phone.", path);
    }

    public Task<byte[]> ThumbnailAsync(string path, CancellationToken ct) => Task.FromResult(Array.Empty<byte>());

    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct)
    {
        await FileAsync(path, ct);
        return new MemoryStream(files[path].Data, false);
    }

    public Task DeleteFileAsync(string path, string expectedObjectId, CancellationToken ct)
    {
        Check(path);
        if (!files.TryGetValue(path, out var f) || f.Id != expectedObjectId) throw new IOException("The object changed.");
        files.Remove(path);
        return Task.CompletedTask;
    }

    public async Task UploadBackupFileAsync(string localFile, string destination, CancellationToken ct, IProgress<StorageProgress>? progress = null)
    {
        var data = await File.ReadAllBytesAsync(localFile, ct);
        files[destination] = ("o" + ++next, data, Taken);
        progress?.Report(new(data.Length, data.Length));
    }
}
