using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalvaRo.Core;
using DalvaRo.Licensing;
using DalvaRo.Updates;
using MediaDevice = MediaDevices.MediaDevice;

namespace DalvaRo.Desktop;
/// <summary>Stores and retrieves user preferences.</summary>
public sealed class AppSettings
{
    static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaRo");
    /// <summary>Local drive or UNC path where dated archive sessions are written.</summary>
    public string ArchiveRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "DalvaRo");
    /// <summary>Path to an external adb.exe; empty uses Android's bundled copy.</summary>
    public string AdbPath { get; set; }
    /// <summary>Plays one subtle local sound when a verified archive completes.</summary>
    public bool CompletionSoundEnabled { get; set; } = true;
    /// <summary>Devices where the archive run requested a temporary Stay-Awake setting.</summary>
    public List<string> ManualStayAwakeDevices { get; set; } = [];

    /// <summary>Loads preferences or returns defaults when the file is absent.</summary>
    /// <returns>Best-effort settings; a damaged file falls back to defaults.</returns>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(folder, "settings.json"))) ?? new(); }
        catch (JsonException) { return new(); }
        catch (IOException) { return new(); }
    }

    /// <summary>Persists preferences atomically.</summary>
    public void Save()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "settings.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }

    public static string DataDirectory => folder;
}

/// <summary>Connections discovered before selecting one for inspection.</summary>
public record MtpDiscovery(IReadOnlyList<WindowsMtpConnection> Connections, string Notice);

/// <summary>Windows WPD implementation of the shared pull-based MTP contract.</summary>
public sealed class WindowsMtpConnection : IMtpConnection, IMtpSessionRecovery, IDeviceTelemetry, IMtpBackupWriter, IDisposable
{
    MtpWorkerClient worker;
    static readonly ConcurrentDictionary<string, WeakReference<WindowsMtpConnection>> active = new(StringComparer.Ordinal);
    readonly SemaphoreSlim gate = new(1, 1);
    // ReopenAsync may transfer this sole lifetime reference to a new worker,
    // so it is released only once.
    int ownsWorkerReference = 1;
    bool disposed;
    /// <summary>Stable opaque identifier for one enumerated device.</summary>
    public string ConnectionId { get; private set; }
    /// <summary>Windows serial key used for active USB presence checks.</summary>
    public string ControlSerial { get; private set; }
    /// <summary>Device identity rendered by connection selection.</summary>
    public PhoneDevice Device { get; }

    /// <summary>
    /// Enumerates Samsung-like MTP/WPD devices without loading file contents.
    /// </summary>
    /// <param name="ct">Token to cancel device enumeration.</param>
    /// <returns>Devices successfully opened for selection.</returns>
    public static async Task<MtpDiscovery> DiscoverAsync(CancellationToken ct)
    {
        var client = await MtpWorkerClient.StartAsync(ct);
        try
        {
            var discovered = await client.CallAsync<MtpWorkerDiscovery>(new("discover", null, null, 0), ct);
            return new(discovered.Devices.Select(device => new WindowsMtpConnection(client, device)).ToList(), discovered.Notice);
        }
        finally { client.Release(); }
    }

    WindowsMtpConnection(MtpWorkerClient worker, MtpWorkerDevice identity)
    {
        this.worker = worker;
        worker.AddReference();
        ConnectionId = identity.ConnectionId;
        Device = identity.Device;
        ControlSerial = identity.ControlSerial;
        active[ConnectionId] = new(this);
    }

    // Classifies native transport failures at the concrete WPD boundary.
    public static IOException NormalizeFailure(Exception error) => NativeMtpConnection.NormalizeFailure(error);

    async Task<T> CallAsync<T>(string command, string path, CancellationToken ct, string objectId = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (disposed) { throw new PhoneUnavailableException("The previous Samsung USB session has closed."); }
            return await worker.CallAsync<T>(new(command, ConnectionId, path, 0, objectId), ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>Lists direct children of an Android path.</summary>
    /// <param name="path">DCIM, Android, or storage-volume path.</param>
    /// <param name="ct">Token to cancel listing.</param>
    /// <returns>Direct child objects.</returns>
    public async Task<IReadOnlyList<MtpObject>> ChildrenAsync(string path, CancellationToken ct) =>
        await CallAsync<List<MtpObject>>("children", path, ct);

    /// <summary>Resolves a file path to immutable metadata.</summary>
    /// <param name="path">Exact backup source file.</param>
    /// <param name="ct">Token to cancel lookup.</param>
    /// <returns>File path and size.</returns>
    public Task<MtpObject> FileAsync(string path, CancellationToken ct) => CallAsync<MtpObject>("file", path, ct);

    /// <summary>Reads operational storage and battery telemetry.</summary>
    /// <param name="ct">Token to cancel telemetry reads.</param>
    /// <returns>Read-only operational telemetry snapshot.</returns>
    public Task<DeviceTelemetry> ReadTelemetryAsync(CancellationToken ct) => CallAsync<DeviceTelemetry>("telemetry", null, ct);

    /// <summary>Reads Android's cached media thumbnail for inspection UI.</summary>
    /// <param name="path">Exact media file.</param>
    /// <param name="ct">Token to cancel thumbnail retrieval.</param>
    /// <returns>JPEG data, or empty when Android has no thumbnail.</returns>
    public Task<byte[]> ThumbnailAsync(string path, CancellationToken ct) => CallAsync<byte[]>("thumbnail", path, ct);

    /// <summary>Deletes one file only after its exact path and WPD object are revalidated.</summary>
    public async Task DeleteFileAsync(string path, string expectedObjectId, CancellationToken ct)
        => await CallAsync<bool>("delete", path, ct, expectedObjectId);

    /// <summary>Copies one exact source file and required metadata to backup storage without archive wrappers.</summary>
    public async Task UploadBackupFileAsync(string localFile, string destination, CancellationToken ct, IProgress<StorageProgress> progress = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (disposed) { throw new PhoneUnavailableException("The previous Samsung USB session has closed."); }
            await worker.CallAsync<bool>(new("backup-upload", ConnectionId, destination, 0, Path.GetFullPath(localFile)), ct, null, progress);
        }
        finally { gate.Release(); }
    }

    /// <summary>Opens a pull-based content stream for one exact file.</summary>
    /// <param name="path">Source file path from the archive plan.</param>
    /// <param name="ct">Token to cancel stream opening.</param>
    /// <returns>Stream whose reader controls USB transfer pace.</returns>
    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        var handedOff = false;
        try
        {
            if (disposed) { throw new PhoneUnavailableException("The previous Samsung USB session has closed."); }
            await worker.CallAsync<bool>(new("open-read", ConnectionId, path, 0), ct);
            // The read stream releases the gate when it is disposed.
            var stream = new WorkerReadStream(worker, ConnectionId, () => gate.Release());
            handedOff = true;
            return stream;
        }
        finally
        {
            if (!handedOff) { gate.Release(); }
        }
    }

    /// <summary>Checks Windows device state without enumerating MTP content.</summary>
    /// <param name="connectionId">Selection identifier for the device.</param>
    /// <param name="ct">Token to cancel detection.</param>
    /// <returns>True when a matching portable device is present.</returns>
    public static Task<bool> IsPresentAsync(string connectionId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(active.TryGetValue(connectionId, out var reference) && reference.TryGetTarget(out var connection) && !connection.disposed && SamsungUsbPresence.IsPresent(connectionId));
    }

    /// <summary>
    /// Reenumerates the Windows media service after a STATUS_NO_SUCH_DEVICE/WPD race.
    /// Only the same transport and serial may be inherited by this connection.
    /// </summary>
    public async Task<bool> ReopenAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (disposed) { return false; }
            if (Interlocked.Exchange(ref ownsWorkerReference, 0) != 0) { worker.Release(); }
            for (var attempt = 0; attempt < 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(500 * (attempt + 1), ct);
                MtpWorkerClient candidate = null;
                try
                {
                    candidate = await MtpWorkerClient.StartAsync(ct);
                    var discovery = await candidate.CallAsync<MtpWorkerDiscovery>(new("discover", null, null, 0), ct);
                    var current = discovery.Devices.FirstOrDefault(device => device.Device.Serial == Device.Serial && device.Device.Transport == Device.Transport && (ControlSerial == null || device.ControlSerial == ControlSerial));
                    if (current != null)
                    {
                        if (disposed) { return false; }
                        active.TryRemove(ConnectionId, out _);
                        worker = candidate;
                        candidate = null;
                        Interlocked.Exchange(ref ownsWorkerReference, 1);
                        ConnectionId = current.ConnectionId;
                        ControlSerial = current.ControlSerial;
                        active[ConnectionId] = new(this);
                        return true;
                    }
                }
                catch (IOException) { }
                finally { candidate?.Release(); }
                candidate = null;
            }
            return false;
        }
        finally { gate.Release(); }
    }

    /// <summary>Releases Windows device access.</summary>
    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        active.TryRemove(ConnectionId, out _);
        if (Interlocked.Exchange(ref ownsWorkerReference, 0) != 0) { worker.Release(); }
    }

    /// <summary>Reserializes consecutive pull requests for one open stream.</summary>
    sealed class WorkerReadStream(MtpWorkerClient worker, string connectionId, Action releaseConnection) : Stream
    {
        bool disposed;

        public override bool CanRead => !disposed;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            if (offset > buffer.Length - count)
            {
                throw new ArgumentException("Invalid buffer range.");
            }
            if (count == 0) { return 0; }
            var chunk = Math.Min(count, 65536);
            var data = await worker.CallAsync<byte[]>(new("read", connectionId, null, chunk), ct).ConfigureAwait(false);
            if (data.Length > count) { throw new IOException("Windows returned too much USB data."); }
            Array.Copy(data, 0, buffer, offset, data.Length);
            return data.Length;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (destination.Length == 0) { return 0; }
            var chunk = Math.Min(destination.Length, 65536);
            var data = await worker.CallAsync<byte[]>(new("read", connectionId, null, chunk), ct).ConfigureAwait(false);
            if (data.Length > destination.Length) { throw new IOException("Windows returned too much USB data."); }
            data.CopyTo(destination);
            return data.Length;
        }

        public override async ValueTask DisposeAsync()
        {
            if (disposed) { return; }
            disposed = true;
            try
            {
                await worker.CallAsync<bool>(new("close-read", connectionId, null, 0), default).ConfigureAwait(false);
            }
            finally
            {
                releaseConnection();
                GC.SuppressFinalize(this);
            }
        }

        // Closing may block while WPD waits for a background transfer thread, so
        // the synchronous API still delegates to the single async implementation.
        protected override void Dispose(bool disposing)
        {
            if (disposed) { return; }
            if (disposing) { DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

public sealed class WpdReadStream : Stream
{
    Stream nativeStream;
    long expected;
    Action releaseConnection;
    Func<Exception, Exception> normalizeFailure;
    readonly byte[] buffer = new byte[65536];
    int offset;
    int available;
    long nativeBytes;
    bool eof;
    bool disposed;

    public WpdReadStream(Stream native, long expectedLength, Action release, Func<Exception, Exception> normalize)
    {
        nativeStream = native;
        expected = expectedLength;
        releaseConnection = release;
        normalizeFailure = normalize;
    }

    public override bool CanRead => !disposed;
    public override bool CanWrite => false;
    public override bool CanSeek => false;
    public override long Length => expected;
    public override long Position
    {
        get => nativeBytes - available;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] destination, int destinationOffset, int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(destinationOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (destinationOffset > destination.Length - count)
        {
            throw new ArgumentException("Invalid buffer range.");
        }
        if (count == 0) { return 0; }
        if (available == 0)
        {
            if (eof) { return 0; }
            var remaining = expected - nativeBytes;
            var request = (int)Math.Min(buffer.Length, Math.Max(1, remaining < buffer.Length ? remaining + 1 : buffer.Length));
            if (remaining == request && request > 1) { request--; } // Do not poll past the expected length on the ordinary final chunk.
            int read;
            try { read = nativeStream.Read(buffer, 0, request); }
            catch (Exception exception) { throw normalizeFailure(exception); }
            if (read < 0 || read > request) { throw new IOException("Windows returned an invalid USB byte count."); }
            nativeBytes = checked(nativeBytes + read);
            if (nativeBytes > expected) { throw new IOException("The source grew during verification. Source retained."); }
            eof = read < request;
            offset = 0;
            available = read;
            if (available == 0) { return 0; }
        }
        var copied = Math.Min(count, available);
        Array.Copy(buffer, offset, destination, destinationOffset, copied);
        available -= copied;
        offset += copied;
        return copied;
    }

    public override Task<int> ReadAsync(byte[] destination, int destinationOffset, int count, CancellationToken ct)
    {
        // A WPD read is a blocking native call. Keep it off UI threads.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            return Read(destination, destinationOffset, count);
        }, ct);
    }

    /// <summary>
    /// Reads directly into the destination's backing array when one exists,
    /// otherwise through a temporary buffer.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (destination.Length == 0) { return 0; }
        if (MemoryMarshal.TryGetArray<byte>(destination, out var array))
        {
            return await ReadAsync(array.Array, array.Offset, array.Count, ct).ConfigureAwait(false);
        }
        var temporary = new byte[Math.Min(destination.Length, buffer.Length)];
        var read = await ReadAsync(temporary, 0, temporary.Length, ct).ConfigureAwait(false);
        temporary.AsMemory(0, read).CopyTo(destination);
        return read;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposed) { return; }
        disposed = true;
        try
        {
            if (disposing) { nativeStream.Dispose(); }
        }
        catch (Exception exception)
        {
            throw normalizeFailure(exception);
        }
        finally
        {
            releaseConnection();
            base.Dispose(disposing);
        }
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

#region Native desktop shell
// These classes are UI state only.

/// <summary>Stable INotifyPropertyChanged behavior for authored WPF state.</summary>
public abstract class Observable : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Fires after an observable value changes.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1030", Justification = "Forwarded by the INotifyPropertyChanged automation wrapper.")]
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    /// <summary>Raises a property-change notification.</summary>
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    /// <summary>Stores a value and raises only when it changed.</summary>
    /// <returns>True only when value replacement and notification occurred.</returns>
    protected bool Set<[System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1716", Justification = "Required by the INotifyPropertyChanged automation wrapper.")] T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }
        field = value; Raise(name); return true;
    }
}

/// <summary>One review row with independently testable decision text.</summary>
public sealed class MediaRow : Observable
{
    MediaAction action;
    string status;
    string error;
    System.Windows.Media.ImageSource thumbnail;
    string thumbnailStatus;

    /// <summary>Review decision vocabulary.</summary>
    public static string[] Decisions { get; } = ["Copy + keep", "Archive + remove", "Leave on device"];
    readonly bool allowsCleanup;

    /// <summary>Initializes a row with conservative queued state.</summary>
    /// <param name="file">Verified or planned file metadata.</param>
    /// <param name="allowsCleanup">Whether deletion remains selectable.</param>
    public MediaRow(MediaFile file, bool allowsCleanup = true) { this.allowsCleanup = allowsCleanup; File = file; status = "On device"; thumbnailStatus = "Loading preview…"; }
    /// <summary>Immutable planned file facts.</summary>
    public MediaFile File { get; }
    /// <summary>Display filename.</summary>
    public string Name => File.Name;
    /// <summary>Storage volume label.</summary>
    public string Source => File.Source;
    public string Kind => File.Kind;
    public string Size => MediaTypes.SizeLabel(File.Size);
    public string Date => File.Modified.ToLocalTime().ToString("MMM d, yyyy");
    /// <summary>Compact inline-video glyph retained for lightweight callers; image rows use thumbnails.</summary>
    public string Glyph => File.Kind == "Video" ? "\uE714" : "\uEB9F";
    public string Path => File.RemotePath;
    public string[] AvailableDecisions => allowsCleanup ? Decisions : ["Copy + keep", "Leave on device"];
    /// <summary>Actual state machine value.</summary>
    public MediaAction Action
    {
        get => action;
        set
        {
            if (!allowsCleanup && value == MediaAction.Remove) { value = MediaAction.Copy; }
            if (Set(ref action, value)) { Raise(nameof(Decision)); Raise(nameof(Included)); }
        }
    }
    /// <summary>Decision label used by the Figma row.</summary>
    public string Decision {
        get => Decisions[(int)action];
        set
        {
            var index = Array.IndexOf(Decisions, value);
            if (index >= 0) { Action = (MediaAction)index; }
        }
    }
    public bool Included { get => action != MediaAction.Ignore; set => Action = value ? (action == MediaAction.Ignore ? MediaAction.Copy : action) : MediaAction.Ignore; }
    /// <summary>Fixed-width row status chip.</summary>
    public string Status { get => status; set => Set(ref status, value); }
    public string Error { get => error; set => Set(ref error, value); }
    /// <summary>Android-provided preview, or a neutral gallery placeholder when unavailable.</summary>
    public ImageSource Thumbnail { get => thumbnail; set => Set(ref thumbnail, value); }
    /// <summary>Tooltip/accessibility state for the preview frame.</summary>
    public string ThumbnailStatus { get => thumbnailStatus; set => Set(ref thumbnailStatus, value); }
    /// <summary>Play affordance belongs only to video kinds.</summary>
    public bool IsVideo => Kind == "Video";
    /// <summary>True once a valid Android preview path has no usable image for this file.</summary>
    public bool ThumbnailUnavailable { get; set; }
}

/// <summary>Files represented by one desktop review row.</summary>
public sealed record GalleryRow(IReadOnlyList<MediaRow> Items);

/// <summary>One selectable volume in the Windows mock.</summary>
public sealed class SourceCard
{
    /// <summary>Initializes card visual strings for the current selection.</summary>
    public SourceCard(string name, string glyph, int count, bool active) { Name = name; Glyph = glyph; Count = count.ToString("N0"); Background = active ? "#EAF0FF" : "White"; Border = active ? "#8AADEE" : "#E1E7F0"; }
    /// <summary>Volume display name.</summary>
    public string Name { get; }
    /// <summary>Microsoft Fluent glyph.</summary>
    public string Glyph { get; }
    /// <summary>Media count text.</summary>
    public string Count { get; }
    /// <summary>Card background color.</summary>
    public string Background { get; }
    /// <summary>Card border color.</summary>
    public string Border { get; }
}

/// <summary>Display projection over a local archive session.</summary>
public sealed class HistoryRow
{
    /// <summary>Initializes one persisted archive projection.</summary>
    public HistoryRow(ArchiveSession session) => Session = session;
    public ArchiveSession Session { get; }
    /// <summary>Local start time in the Figma layout.</summary>
    public string Date => Session.Started.ToLocalTime().ToString("MMM d, yyyy  h:mm tt");
    public string Device => Session.Device.DisplayName;
    public string Count => Session.Entries.Count.ToString("N0");
    /// <summary>Only files reread successfully are advertised as verified.</summary>
    public string Verified => Session.Entries.Count(e => e.State is EntryState.Copied or EntryState.Removed or EntryState.RemovalApproved).ToString("N0");
    /// <summary>Exact successful source deletions.</summary>
    public string Removed => Session.Entries.Count(e => e.State == EntryState.Removed).ToString("N0");
    public string Status => Session.Status;
}
#endregion
