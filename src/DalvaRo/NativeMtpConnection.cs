using System.IO;
using System.Runtime.InteropServices;
using DalvaRo.Core;
using MediaDevices;
using MediaDevice = MediaDevices.MediaDevice;

namespace DalvaRo.Desktop;

/// <summary>Portable devices opened by one WPD enumeration, with a notice for the ones that could not be.</summary>
public sealed record NativeMtpDiscovery(IReadOnlyList<NativeMtpConnection> Connections, string Notice);

/// <summary>
/// One portable device opened through MediaDevices, owned by the --mtp-worker process. Paths are the
/// shared MTP form: rooted at "/", storage volumes as first-level folders.
/// </summary>
public sealed class NativeMtpConnection
{
    readonly MediaDevice device;

    NativeMtpConnection(MediaDevice device, PhoneDevice identity, string? controlSerial)
    {
        this.device = device;
        Device = identity;
        ControlSerial = controlSerial;
    }

    /// <summary>The WPD device path; SamsungUsbPresence checks it.</summary>
    public string ConnectionId => device.DeviceId;
    public PhoneDevice Device { get; }
    /// <summary>Serial of the USB device above the WPD interface, when Windows reports one.</summary>
    public string? ControlSerial { get; }

    /// <summary>Opens every portable device Windows lists.</summary>
    public static Task<NativeMtpDiscovery> DiscoverAsync() => Task.Run(() =>
    {
        var connections = new List<NativeMtpConnection>();
        var failed = 0;
        foreach (var device in MediaDevice.GetDevices())
        {
            try
            {
                device.Connect();
                var controlSerial = UsbControlIdentity.HardwareSerial(device.DeviceId);
                var manufacturer = device.Manufacturer ?? "";
                var model = string.IsNullOrWhiteSpace(device.Model) ? device.FriendlyName : device.Model;
                var serial = string.IsNullOrWhiteSpace(device.SerialNumber) ? controlSerial ?? device.DeviceId : device.SerialNumber;
                var platform = manufacturer.Contains("Apple", StringComparison.OrdinalIgnoreCase) ? PhonePlatform.Apple : PhonePlatform.Android;
                connections.Add(new(device, new PhoneDevice(serial, model, manufacturer, Transport: PhoneTransport.FileTransfer, Platform: platform), controlSerial));
            }
            catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                failed++;
                device.Dispose();
            }
        }
        var notice = failed > 0
            ? $"{failed} USB device(s) could not be opened. Unlock the phone, allow access to its data and choose File transfer in its USB notification."
            : connections.Count == 0 ? "No phone or tablet was found over USB file transfer. Unlock it and choose File transfer in its USB notification." : "";
        return new NativeMtpDiscovery(connections, notice);
    });

    /// <summary>Direct children of a folder; "/" lists the storage volumes.</summary>
    public Task<List<MtpObject>> ChildrenAsync(string path) => Run(() =>
        (path == "/" ? device.GetRootDirectory() : device.GetDirectoryInfo(DevicePath(path))).EnumerateFileSystemInfos()
            .Select(child => Describe(child, (path == "/" ? "" : path) + "/" + child.Name)).ToList());

    /// <summary>Current metadata of one exact path.</summary>
    public Task<MtpObject> FileAsync(string path) => Run(() => Describe(device.GetFileInfo(DevicePath(path)), path));

    /// <summary>Battery and storage as the device reports them.</summary>
    public Task<DeviceTelemetry> ReadTelemetryAsync() => Run(() =>
    {
        var drives = device.GetDrives() ?? [];
        var level = device.PowerLevel;
        return new DeviceTelemetry(
            level is >= 0 and <= 100 ? level : null,
            device.PowerSource switch { PowerSource.External => true, PowerSource.Battery => (bool?)false, _ => null },
            drives.Length > 0 ? drives.Sum(drive => drive.TotalSize) : null,
            drives.Length > 0 ? drives.Sum(drive => drive.AvailableFreeSpace) : null,
            DateTimeOffset.UtcNow,
            device.FriendlyName);
    });

    /// <summary>The device's cached thumbnail, or empty when it has none.</summary>
    public Task<byte[]> ThumbnailAsync(string path) => Run(() =>
    {
        MediaFileInfo file = device.GetFileInfo(DevicePath(path));
        try
        {
            using var thumbnail = file.OpenThumbnail();
            using var buffer = new MemoryStream();
            thumbnail.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (COMException exception) when (NormalizeFailure(exception) is not PhoneUnavailableException)
        {
            return [];
        }
    });

    /// <summary>A pull-based stream over the file's WPD content.</summary>
    public Task<Stream> OpenReadAsync(string path) => Run<Stream>(() =>
    {
        MediaFileInfo file = device.GetFileInfo(DevicePath(path));
        return new WpdReadStream(file.OpenRead(), unchecked((long)file.Length), () => { }, NormalizeFailure);
    });

    /// <summary>Deletes the file only while its path still names the expected object.</summary>
    public Task DeleteFileAsync(string path, string expectedObjectId) => Run(() =>
    {
        var devicePath = DevicePath(path);
        MediaFileInfo file = device.GetFileInfo(devicePath);
        if (file.Id != expectedObjectId || IsFolder(file)) throw new IOException("The device object changed after scanning. Rescan before removing it.");
        device.DeleteFile(devicePath);
        return true;
    });

    /// <summary>Writes a local file to a new path on the device, creating its folders, reporting bytes sent.</summary>
    public Task<bool> UploadBackupFileAsync(string localFile, string destination, CancellationToken ct, Action<long, long> progress) => Run(() =>
    {
        var devicePath = DevicePath(destination);
        var folder = devicePath[..devicePath.LastIndexOf('\\')];
        if (!device.DirectoryExists(folder)) device.CreateDirectory(folder);
        using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        progress(0, source.Length);
        using var counted = new ProgressReadStream(source, sent => progress(sent, source.Length), ct);
        device.UploadFile(counted, devicePath);
        return true;
    });

    /// <summary>Classifies a native failure: the disconnect HRESULTs become PhoneUnavailableException, anything else an IOException.</summary>
    public static IOException NormalizeFailure(Exception error)
    {
        if (error is PhoneUnavailableException unavailable) return unavailable;
        var code = unchecked((uint)error.HResult);
        if (code is 0x80070141 or 0x8007050B or 0x802A0006)
            return new PhoneUnavailableException($"The phone stopped providing USB data (0x{code:x8}). Unlock it and reconnect USB.", error);
        return error as IOException ?? new IOException($"Windows could not complete the USB request (0x{code:x8}).", error);
    }

    static Task<T> Run<T>(Func<T> work) => Task.Run(() =>
    {
        try { return work(); }
        catch (Exception exception) when (exception is not OperationCanceledException) { throw NormalizeFailure(exception); }
    });

    static string DevicePath(string path) => path.Replace('/', '\\');

    static bool IsFolder(MediaFileSystemInfo info) => (info.Attributes & (MediaFileAttributes.Directory | MediaFileAttributes.Object)) != 0;

    static MtpObject Describe(MediaFileSystemInfo info, string path)
    {
        var folder = IsFolder(info);
        return new MtpObject(info.Id, path, folder, folder ? 0 : unchecked((long)info.Length),
            info.LastWriteTime is { Year: > 1 } modified ? new DateTimeOffset(modified) : null);
    }

    /// <summary>Reports the bytes WPD has pulled from the local file.</summary>
    sealed class ProgressReadStream(Stream source, Action<long> report, CancellationToken ct) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => source.Length;
        public override long Position { get => source.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ct.ThrowIfCancellationRequested();
            var read = source.Read(buffer, offset, count);
            report(source.Position);
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
