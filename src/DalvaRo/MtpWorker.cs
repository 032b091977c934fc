/*
 * Runs USB device work in a separate worker process and lets the GUI process call it over a named
 * pipe, one JSON line per request and one per reply. MtpWorkerClient takes a lock file, starts the
 * current executable with the pipe name and its own process ID, and waits for the worker to
 * connect. MtpWorkerHost answers requests in order until the pipe closes, and it exits once the
 * parent process is gone. A backup upload may send progress lines before its final reply.
 * Transport failures and timeouts kill the worker, and the next request then fails as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalvaRo.Core;

namespace DalvaRo.Desktop;

/// <summary>
/// A reply line with ProgressBytes set is an upload progress report, not the final reply; Data then
/// holds a placeholder false.
/// </summary>
internal sealed record MtpWorkerReply(bool Ok, JsonElement Data, string? Error = null, bool Unavailable = false, long? ProgressBytes = null, long? TotalBytes = null);
internal sealed record MtpWorkerDevice(string ConnectionId, PhoneDevice Device, string ControlSerial);
internal sealed record MtpWorkerDiscovery(List<MtpWorkerDevice> Devices, string Notice);
/// <summary>
/// Used by the client for failures the worker reported as not unavailable. The worker stays alive
/// after one of these, unlike after transport errors.
/// </summary>
internal sealed class MtpRemoteFileException(string message) : IOException(message);

/// <summary>Windows-only process that owns MediaDevices and serializes USB commands.</summary>
public static class MtpWorkerHost
{
    /// <summary>
    /// Runs the loop on the thread pool and blocks the caller until the pipe closes.
    /// </summary>
    public static void RunBlocking(string pipeName, int parentId) => Task.Run(() => RunAsync(pipeName, parentId)).GetAwaiter().GetResult();

    public static async Task RunAsync(string pipeName, int parentId)
    {
        // The prefix matches the names MtpWorkerClient.StartAsync builds. A bad name, a name over
        // 100 characters or a non-positive parent ID makes the worker return without connecting.
        if (!pipeName.StartsWith("ZALDEREN-SamsungSync-", StringComparison.Ordinal) || pipeName.Length > 100 || parentId <= 0) return;
        using var parent = Process.GetProcessById(parentId);
        using var parentWatch = new Timer(_ =>
        {
            // If HasExited itself throws, this is treated the same as the parent exiting, so the
            // worker never outlives the process it serves.
            try { if (parent.HasExited) Environment.Exit(0); } catch { Environment.Exit(0); }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The timeout is 10000 ms, so a client that never listens makes this throw instead of
        // hanging.
        await pipe.ConnectAsync(10000);
        // leaveOpen is true on both, so the pipe is released only by its own disposal.
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 65536, true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 65536, true) { AutoFlush = true };
        var connections = new Dictionary<string, NativeMtpConnection>(StringComparer.Ordinal);
        // The single open read stream shared by the local functions below; at most one file read
        // is open at a time.
        Stream? stream = null;
        async Task<bool> OpenReadAsync(NativeMtpConnection connection, string path)
        {
            stream = await connection.OpenReadAsync(path);
            return true;
        }
        async Task<byte[]> ReadChunkAsync(int count)
        {
            if (stream == null || count is <= 0 or > 65536) throw new IOException("Invalid USB read request.");
            var buffer = new byte[count];
            var read = await stream.ReadAsync(buffer);
            return buffer[..read];
        }
        async Task<bool> CloseReadAsync()
        {
            if (stream != null) { await stream.DisposeAsync(); stream = null; }
            return true;
        }
        async Task<bool> DeleteAsync(NativeMtpConnection connection, string path, string objectId)
        {
            await connection.DeleteFileAsync(path, objectId);
            return true;
        }
        // Called from inside an upload, so these lines reach the client before that command's
        // final reply.
        void WriteProgress(long bytes, long total) => writer.WriteLine(JsonSerializer.Serialize(new MtpWorkerReply(true, JsonSerializer.SerializeToElement(false), ProgressBytes: bytes, TotalBytes: total)));
        while (await reader.ReadLineAsync() is { } line)
        {
            MtpWorkerReply response;
            try
            {
                // A line over 1,048,576 characters becomes an error reply and the loop goes on to
                // the next line.
                if (line.Length > 1_048_576) throw new IOException("USB request exceeded its safe size.");
                var request = JsonSerializer.Deserialize<MtpWorkerRequest>(line) ?? throw new IOException("Invalid USB request.");
                object? data = request.Command switch
                {
                    "ping" => true,
                    "discover" => await HandleDiscoverAsync(),
                    _ => await HandleDeviceCommandAsync(request)
                };
                response = new MtpWorkerReply(true, JsonSerializer.SerializeToElement(data));
            }
            catch (Exception exception)
            {
                // The reply carries the outer message plus any inner one; for example, "Read
                // failed" with inner "Device gone" becomes "Read failed Device gone".
                response = new MtpWorkerReply(false, JsonSerializer.SerializeToElement(false), exception.Message + (exception.InnerException is null ? "" : " " + exception.InnerException.Message), PhoneUnavailableException.IsUnavailable(exception));
            }
            await writer.WriteLineAsync(JsonSerializer.Serialize(response));
        }

        async Task<MtpWorkerDiscovery> HandleDiscoverAsync()
        {
            // Discovery is allowed once per worker. A later call would re-add connection IDs, and
            // Dictionary.Add throws on duplicates.
            if (connections.Count > 0) throw new IOException("USB discovery already completed in this session.");
            var discovered = await NativeMtpConnection.DiscoverAsync();
            foreach (var connection in discovered.Connections) connections.Add(connection.ConnectionId, connection);
            return new MtpWorkerDiscovery(discovered.Connections.Select(c => new MtpWorkerDevice(c.ConnectionId, c.Device, c.ControlSerial)).ToList(), discovered.Notice);
        }

        async Task<object?> HandleDeviceCommandAsync(MtpWorkerRequest request)
        {
            // An unknown or missing connection ID is reported as unavailable, which makes the
            // client treat the session as closed.
            if (request.Connection is null || !connections.TryGetValue(request.Connection, out var connection)) throw new PhoneUnavailableException("The Samsung USB session is closed.");
            // While a stream is open, only read and close-read pass; open-read is rejected too, so
            // a second stream cannot replace the first.
            bool streamBusy = stream is not null && request.Command is not "read" and not "close-read";
            if (streamBusy) throw new IOException("Finish the current USB stream before requesting device metadata.");
            return request.Command switch
            {
                "children" => await connection.ChildrenAsync(request.Path!),
                "file" => await connection.FileAsync(request.Path!),
                "telemetry" => await connection.ReadTelemetryAsync(),
                "thumbnail" => await connection.ThumbnailAsync(request.Path!),
                "open-read" => await OpenReadAsync(connection, request.Path!),
                "read" => await ReadChunkAsync(request.Count),
                "close-read" => await CloseReadAsync(),
                "delete" => await DeleteAsync(connection, request.Path!, request.ObjectId!),
                "backup-upload" => await connection.UploadBackupFileAsync(request.ObjectId!, request.Path!, default, WriteProgress),
                _ => throw new IOException("Unknown USB request.")
            };
        }
    }

}

/// <summary>GUI-side process client with serialized named-pipe request/reply.</summary>
internal sealed class MtpWorkerClient : IDisposable
{
    /// <summary>
    /// The client owns the pipe, the worker process and the lock file, and Dispose releases all
    /// three.
    /// </summary>
    private readonly NamedPipeServerStream pipe;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private readonly Process process;
    /// <summary>
    /// Held with FileShare.None, so a second StartAsync fails with IOException until this client is
    /// disposed.
    /// </summary>
    private readonly FileStream exclusive;
    /// <summary>
    /// The pipe carries one exchange at a time, so the gate keeps each request's reply and progress
    /// lines from mixing with another's.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    /// <summary>
    /// Starts at 1 for the creator; each AddReference needs a matching Release, and the last
    /// Release disposes.
    /// </summary>
    private int references = 1;
    /// <summary>
    /// 0 while live, 1 after Dispose; set atomically so cleanup runs once.
    /// </summary>
    private int disposed;
    private MtpWorkerClient(NamedPipeServerStream pipe, Process process, FileStream exclusive)
    {
        this.pipe = pipe; this.process = process; this.exclusive = exclusive;
        reader = new StreamReader(pipe, Encoding.UTF8, false, 65536, true);
        writer = new StreamWriter(pipe, new UTF8Encoding(false), 65536, true) { AutoFlush = true };
    }

    public static async Task<MtpWorkerClient> StartAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(AppSettings.DataDirectory);
        FileStream exclusive;
        try { exclusive = new(Path.Combine(AppSettings.DataDirectory, "mtp-session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("Samsung Sync is already using USB in another task. Wait for that transfer or diagnostic to finish, then retry.", exception); }
        string pipeName = "ZALDEREN-SamsungSync-" + Guid.NewGuid().ToString("N");
        // Only one pipe instance is allowed, and only the current user can connect.
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        Process? process = null;
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            startInfo.ArgumentList.Add("--mtp-worker"); startInfo.ArgumentList.Add(pipeName); startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            process = (Process.Start(startInfo) ?? throw new IOException("The Windows USB worker could not start."));
            // Startup waits 12 seconds for the worker to connect, or less if the caller cancels
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(12));
            await pipe.WaitForConnectionAsync(timeout.Token);
            return new MtpWorkerClient(pipe, process, exclusive);
        }
        catch
        {
            // On any startup failure the process is killed and everything is disposed, so the lock
            // file is free for a retry.
            try { if (process is not null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process?.Dispose(); pipe.Dispose();
            exclusive.Dispose();
            throw;
        }
    }

    public void AddReference() => Interlocked.Increment(ref references);
    public void Release() { if (Interlocked.Decrement(ref references) == 0) Dispose(); }
    internal int ProcessId => process.Id;

    public async Task<T> CallAsync<T>(MtpWorkerRequest request, CancellationToken ct, TimeSpan? timeoutOverride = null, IProgress<StorageProgress>? uploadProgress = null)
    {
        await requestGate.WaitAsync(ct);
        try
        {
        if (Volatile.Read(ref disposed) != 0) throw new PhoneUnavailableException("The previous Windows USB worker has closed.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Without an override, "children" gets 60 s, "discover" 30 s and other commands 20 s.
        timeout.CancelAfter(timeoutOverride ?? TimeSpan.FromSeconds(request.Command == "children" ? 60 : request.Command == "discover" ? 30 : 20));
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
        long sent = -1;
        MtpWorkerReply? reply;
        while (true)
        {
            // The loop skips progress lines until a line without ProgressBytes arrives; that line
            // is the final reply.
            var line = await reader.ReadLineAsync(timeout.Token);
            if (line is null) throw new IOException("The Windows USB worker closed its connection.");
            // Replies may be up to 16 × 1,048,576 characters, far more than a 64 KiB read chunk
            // needs once base64-encoded.
            if (line.Length > 16 * 1_048_576) throw new IOException("The USB response exceeded its safe size.");
            reply = JsonSerializer.Deserialize<MtpWorkerReply>(line) ?? throw new IOException("The USB response was incomplete.");
            if (reply.ProgressBytes is not { } bytes) break;
            // Progress must belong to a backup upload and must not decrease or exceed its total;
            // for a 100-byte file, 0, 50 and 100 pass, but 40 after 50 throws.
            if (request.Command is not "backup-upload" || reply.TotalBytes is not { } total || bytes < 0 || bytes < sent || bytes > total) throw new IOException("Invalid USB upload progress.");
            // Each valid progress line restarts the timeout at 20 s, so a long upload runs on as
            // long as progress keeps arriving.
            sent = bytes; uploadProgress?.Report(new StorageProgress(bytes, total)); timeout.CancelAfter(TimeSpan.FromSeconds(20));
        }
        if (!reply.Ok)
        {
            if (reply.Unavailable) throw new PhoneUnavailableException(reply.Error ?? "The Windows USB session failed.");
            throw new MtpRemoteFileException(reply.Error ?? "Windows could not complete the USB request.");
        }
        // For "read", the chunk comes back as a byte array, decoded from the base64 that
        // JsonSerializer writes for byte arrays.
        return JsonSerializer.Deserialize<T>(reply.Data)!;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Dispose(); throw; }
        catch (OperationCanceledException ex) { Dispose(); throw new PhoneUnavailableException("Windows USB stopped responding. The old worker was closed to release its driver handles; saved progress is preserved.", ex); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or JsonException)
        {
            // Transport errors are appended to a log in the data directory; if logging itself
            // fails, the original error is still the one handled.
            try { File.AppendAllText(Path.Combine(AppSettings.DataDirectory, "usb-transport.log"), DateTimeOffset.UtcNow.ToString("o") + " " + request.Command + " " + exception + Environment.NewLine); } catch (Exception diagnostic) when (diagnostic is IOException or UnauthorizedAccessException) { }
            // MtpRemoteFileException is an IOException, so it reaches this block. It is logged,
            // but the worker is kept because the pipe is still in step.
            if (exception is not MtpRemoteFileException) Dispose();
            // After any dispose, the error is rethrown as unavailable so callers reconnect instead
            // of reusing this client.
            if (Volatile.Read(ref disposed) != 0) throw new PhoneUnavailableException("The Windows USB worker has stopped. Saved progress is preserved; reconnect to continue.", exception);
            throw;
        }
        finally { requestGate.Release(); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Gives the killed worker 1.5 s to exit before its handles and the lock file are released.
        try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } } catch (InvalidOperationException) { }
        finally { pipe.Dispose(); process.Dispose(); exclusive.Dispose(); }
    }
}
