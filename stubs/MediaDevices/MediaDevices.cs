// Stands in for the MediaDevices NuGet package (the Windows Portable Devices wrapper), which the
// package registry here does not serve. Only the members NativeMtpConnection calls exist, with the
// package's names and shapes. A build for real phones references the MediaDevices package instead
// of this project.
//
// Device stand-in: each subfolder of the folder named by the environment variable
// DALVARO_MTP_STANDIN is one device whose storage is that subfolder's tree (its first-level folders
// are the storage volumes, as a phone's "Internal storage"). With the variable unset, no device is
// found. Paths use the package's form: "\" is the device root, "\Internal storage\DCIM" a folder.
// Object ids are the paths relative to the device folder; the stand-in has no thumbnails.

namespace MediaDevices;

/// <summary>Source of a device's power (the package's values).</summary>
public enum PowerSource { Unknown = -1, Battery = 0, External = 1 }

/// <summary>Kind of a device object.</summary>
[Flags]
public enum MediaFileAttributes { Normal = 0, Directory = 1, Object = 2 }

/// <summary>One portable device: a subfolder of DALVARO_MTP_STANDIN.</summary>
public sealed class MediaDevice : IDisposable
{
    readonly string root;

    MediaDevice(string root)
    {
        this.root = root;
        FriendlyName = Path.GetFileName(root);
    }

    /// <summary>The stand-in devices, one per subfolder of DALVARO_MTP_STANDIN; none when it is unset.</summary>
    public static IEnumerable<MediaDevice> GetDevices()
    {
        var folder = Environment.GetEnvironmentVariable("DALVARO_MTP_STANDIN");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        return Directory.GetDirectories(folder).Order(StringComparer.Ordinal).Select(device => new MediaDevice(device)).ToList();
    }

    public string DeviceId => @"\\?\standin#" + FriendlyName;
    public string FriendlyName { get; }
    public string Manufacturer => "Stand-in";
    public string Model => FriendlyName;
    public string SerialNumber => FriendlyName;
    public int PowerLevel => 100;
    public PowerSource PowerSource => PowerSource.External;
    public bool IsConnected { get; private set; }

    public void Connect() => IsConnected = true;
    public void Disconnect() => IsConnected = false;
    public void Dispose() => Disconnect();

    public MediaDriveInfo[] GetDrives()
    {
        Connected();
        return Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(volume => new MediaDriveInfo(new MediaDirectoryInfo(this, volume))).ToArray();
    }

    public MediaDirectoryInfo GetRootDirectory()
    {
        Connected();
        return new(this, root);
    }

    public MediaDirectoryInfo GetDirectoryInfo(string path)
    {
        var local = Local(path);
        if (!Directory.Exists(local)) throw new DirectoryNotFoundException($"{path} not found.");
        return new(this, local);
    }

    public MediaFileInfo GetFileInfo(string path)
    {
        var local = Local(path);
        if (!File.Exists(local) && !Directory.Exists(local)) throw new FileNotFoundException($"{path} not found.", path);
        return new(this, local);
    }

    public bool DirectoryExists(string path) => Directory.Exists(Local(path));
    public void CreateDirectory(string path) => Directory.CreateDirectory(Local(path));
    public void DeleteFile(string path)
    {
        var local = Local(path);
        if (!File.Exists(local)) throw new FileNotFoundException($"{path} not found.", path);
        File.Delete(local);
    }

    public void UploadFile(Stream source, string path)
    {
        using var target = new FileStream(Local(path), FileMode.CreateNew, FileAccess.Write);
        source.CopyTo(target);
    }

    internal string Id(string local) => Path.GetRelativePath(root, local).Replace(Path.DirectorySeparatorChar, '\\');

    string Local(string path)
    {
        Connected();
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (!path.StartsWith('\\') || parts.Any(part => part is "." or ".." || part.Contains('/'))) throw new ArgumentException("Invalid path", nameof(path));
        return Path.Combine([root, .. parts]);
    }

    void Connected()
    {
        if (!IsConnected) throw new NotConnectedException("Not connected");
    }
}

/// <summary>The device is not connected.</summary>
public class NotConnectedException(string message) : Exception(message);

/// <summary>One storage volume.</summary>
public sealed class MediaDriveInfo
{
    internal MediaDriveInfo(MediaDirectoryInfo root)
    {
        Name = root.FullName;
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root.Local))!);
        TotalSize = drive.TotalSize;
        AvailableFreeSpace = drive.AvailableFreeSpace;
    }

    public string Name { get; }
    public long TotalSize { get; }
    public long AvailableFreeSpace { get; }
}

/// <summary>A file, folder or storage object on the device.</summary>
public abstract class MediaFileSystemInfo
{
    private protected MediaFileSystemInfo(MediaDevice device, string local)
    {
        Device = device;
        Local = local;
        Id = device.Id(local);
        FullName = "\\" + (Id == "." ? "" : Id);
        Name = Id == "." ? "" : Path.GetFileName(local);
    }

    private protected MediaDevice Device { get; }
    internal string Local { get; }
    public string Id { get; }
    public string Name { get; }
    public string FullName { get; }
    public ulong Length => File.Exists(Local) ? (ulong)new FileInfo(Local).Length : 0;
    public DateTime? LastWriteTime => File.GetLastWriteTime(Local);
    public MediaFileAttributes Attributes => File.Exists(Local) ? MediaFileAttributes.Normal
        : Id.Contains('\\') ? MediaFileAttributes.Directory : MediaFileAttributes.Object;
}

/// <summary>A folder or storage volume.</summary>
public class MediaDirectoryInfo : MediaFileSystemInfo
{
    internal MediaDirectoryInfo(MediaDevice device, string local) : base(device, local) { }

    public IEnumerable<MediaFileSystemInfo> EnumerateFileSystemInfos() =>
        new DirectoryInfo(Local).EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.Ordinal)
            .Select(entry => entry is DirectoryInfo ? (MediaFileSystemInfo)new MediaDirectoryInfo(Device, entry.FullName) : new MediaFileInfo(Device, entry.FullName)).ToList();
}

/// <summary>A file object.</summary>
public class MediaFileInfo : MediaFileSystemInfo
{
    internal MediaFileInfo(MediaDevice device, string local) : base(device, local) { }

    public Stream OpenRead() => new FileStream(Local, FileMode.Open, FileAccess.Read, FileShare.Read);
    public Stream OpenThumbnail() => new MemoryStream([], false);
}
