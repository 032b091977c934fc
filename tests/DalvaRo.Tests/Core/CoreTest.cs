using DalvaRo.Core;
using DalvaRo.Tests.Fakes;

namespace DalvaRo.Tests.Core;

/// <summary>An archive folder and a phone over USB file transfer, joined as the desktop app joins them.</summary>
public abstract class CoreTest : IDisposable
{
    protected const string Camera = "/Phone/DCIM/Camera/";
    /// <summary>App-private file: never scanned, so it keeps the storage volume after every move.</summary>
    protected const string Private = "/Phone/Android/data/com.example/cache.jpg";
    protected static readonly CancellationToken None = CancellationToken.None;
    protected readonly string Root = Directory.CreateTempSubdirectory("dalvaro-core-").FullName;
    protected readonly InMemoryMtpConnection Phone = new();
    protected readonly ArchiveEngine Engine = new();
    protected readonly MtpPhoneStorage Storage;

    protected CoreTest()
    {
        Storage = new MtpPhoneStorage(Phone);
        Phone.Put(Private, "private");
    }

    protected async Task<ArchiveSession> ArchiveAll(MediaAction action)
    {
        var scan = await Storage.ScanAsync(None);
        return await Engine.ArchiveAsync(Storage, scan.Files.Select(f => new TransferChoice(f, action)), Root, null, None);
    }

    protected static ArchiveEntry Entry(ArchiveSession session, string path) => session.Entries.Single(e => e.File.RemotePath == path);

    public void Dispose() { try { Directory.Delete(Root, recursive: true); } catch (IOException) { } }
}
