/*
 * Polls a signed release feed, downloads and checks the installer it names, and launches that
 * installer with a handoff ticket. CheckAsync runs one check at a time behind a single-permit
 * semaphore, verifies the envelope, then calls DownloadAsync. DownloadAsync streams to a uniquely
 * named partial file, checks it through VerifyAsync and moves it onto the final name. ReadyFile,
 * Available and the stored envelope together mark a ready update, and StartInstallerAsync needs
 * all three before it records a one-hour install backoff and waits for the child to signal
 * readiness. Every stage change goes through Report, which updates Status and raises Changed.
 */
namespace DalvaRo.Updates;

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

/// <summary>
/// Visible background update state.
/// </summary>
public sealed record UpdateStatus(string Stage, string Detail, int Percent = 0, string Version = null)
{
    public string Stage { get; init; } = Stage;
    public string Detail { get; init; } = Detail;
    public int Percent { get; init; } = Percent;
    public string Version { get; init; } = Version;
}

/// <summary>
/// Startup handoff from the old process to a verified new executable.
/// </summary>
public sealed record UpdateHandoff(string Product, int ParentId, long ParentStartedUtcTicks, long CreatedAt, string Envelope, string ReportPath)
{
    public string Product { get; init; } = Product;
    public int ParentId { get; init; } = ParentId;
    /// <summary>
    /// Start time of the old process in UTC ticks; together with ParentId it tells that process
    /// apart from a later one that reuses the same id.
    /// </summary>
    public long ParentStartedUtcTicks { get; init; } = ParentStartedUtcTicks;
    /// <summary>
    /// Creation time of the ticket in Unix milliseconds.
    /// </summary>
    public long CreatedAt { get; init; } = CreatedAt;
    public string Envelope { get; init; } = Envelope;
    public string ReportPath { get; init; } = ReportPath;
}

/// <summary>
/// Downloads, verifies, and hands off a native update in the background.
/// </summary>
public sealed class BackgroundUpdates(string profile, UpdateProduct product, Version current, UpdateSigning signing, HttpClient http = null) : IDisposable
{
    /// <summary>
    /// The default client does not follow redirects. Its 15-minute timeout bounds each whole
    /// request, including a full installer download.
    /// </summary>
    private readonly HttpClient http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// One permit: a check that finds it taken returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string directory = Path.Combine(profile, "Updates");
    /// <summary>
    /// Raw text of the last envelope that passed verification. It is kept so it can be checked
    /// again and passed to the new process in the handoff ticket.
    /// </summary>
    private string envelope;
    public UpdateStatus Status { get; private set; } = new("idle", "Updates download in the background and install when the app is idle.");
    public NativeRelease Available { get; private set; }
    public string ReadyFile { get; private set; }
    /// <summary>
    /// Restores a backoff written by an earlier StartInstallerAsync, so the one-hour pause survives
    /// a restart.
    /// </summary>
    public DateTimeOffset AutomaticInstallAfter { get; private set; } = ReadBackoff(Path.Combine(profile, "Updates"));
    public event Action<UpdateStatus> Changed;

    private static DateTimeOffset ReadBackoff(string directory)
    {
        try
        {
            string file = Path.Combine(directory, "install-backoff.json");
            UpdateCatalog.Inside(directory, file);
            // A value further ahead than one hour is clamped. For example, a stored time three
            // hours from now yields now plus one hour. A missing, oversized or unparsable file
            // falls through to default, which means no backoff.
            if (File.Exists(file) && new FileInfo(file).Length < 1024 && long.TryParse(File.ReadAllText(file), out long after))
                return DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(after, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // An unreadable file is treated as a fresh one-hour backoff rather than as no backoff.
            return DateTimeOffset.UtcNow.AddHours(1);
        }
        return default;
    }

    private void Report(UpdateStatus status)
    {
        Status = status;
        // Handlers run synchronously on the caller's thread, after Status already holds the new
        // value.
        Changed?.Invoke(status);
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        // A zero timeout makes a second concurrent call return without reporting anything.
        if (!await gate.WaitAsync(0, ct)) return;
        try
        {
            Report(new UpdateStatus("checking", "Checking for updates…"));
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second deadline covers only the feed request and body read. The download
            // below uses the caller's token alone.
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            using HttpResponseMessage response = await http.GetAsync(product.Feed, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (response.StatusCode == HttpStatusCode.NotFound) { Report(new UpdateStatus("current", "No newer release is published.")); return; }
            response.EnsureSuccessStatusCode();
            string candidate = Encoding.UTF8.GetString(await ReadBounded(response.Content, UpdateCatalog.MaximumEnvelope, deadline.Token));
            NativeRelease parsed = UpdateCatalog.Verify(candidate, signing.PublicKey, product, current);
            if (UpdateCatalog.ParseVersion(parsed.Version) == current) { Report(new UpdateStatus("current", "Samsung Sync is up to date.")); return; }
            // A release older than the one already accepted is rejected, so the feed cannot move
            // this instance back to an earlier version.
            if (Available != null && UpdateCatalog.ParseVersion(parsed.Version) < UpdateCatalog.ParseVersion(Available.Version)) throw new InvalidDataException("The update server returned a stale release.");
            Available = parsed;
            envelope = candidate;
            // Any earlier ready file no longer matches the new Available until DownloadAsync sets
            // it again.
            ReadyFile = null;
            await DownloadAsync(parsed, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Report(new UpdateStatus("paused", "Update check paused.")); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            ReadyFile = null;
            // A TaskCanceledException that reaches here comes from the 20-second deadline or the
            // client timeout, not from the caller. Both it and network failures get a generic
            // retry message, while other errors show their own message.
            Report(new UpdateStatus("error", ex is HttpRequestException or TaskCanceledException ? "Updates are temporarily unavailable. We'll try again later." : ex.Message));
        }
        finally { gate.Release(); }
    }

    private async Task DownloadAsync(NativeRelease release, CancellationToken ct)
    {
        UpdateCatalog.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, release.Name);
        UpdateCatalog.Inside(directory, target);
        // A file already at the target path is reused only if it passes full verification. A
        // failed check deletes it and falls through to a fresh download.
        if (File.Exists(target))
        {
            try { await VerifyAsync(target, release, ct); ReadyFile = target; Report(new("ready", "Update ready. It will install after your work is finished and the app is idle.", 100, release.Version)); return; }
            catch (InvalidDataException) { File.Delete(target); }
        }
        // A new GUID per attempt keeps overlapping or leftover partial files from colliding, and
        // CreateNew refuses to overwrite one.
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            Report(new("downloading", "Downloading an update in the background…", 0, release.Version));
            using HttpResponseMessage response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A Content-Length header that differs from the signed size is rejected before any
            // byte is written. A missing header skips this check.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size) throw new InvalidDataException("Incorrect update download size.");
            await using (Stream input = await response.Content.ReadAsStreamAsync(ct))
            {
                await using (FileStream output = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                {
                    byte[] buffer = new byte[131072];
                    long done = 0;
                    Stopwatch tick = Stopwatch.StartNew();
                    for (int n; (n = await input.ReadAsync(buffer, ct)) > 0;)
                    {
                        done += n;
                        // This check runs before the percent division below, so a Size of zero
                        // fails here on the first byte and never divides by zero.
                        if (done > release.Size) throw new InvalidDataException("Oversized update download.");
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                        // Progress is reported at most about twice a second. For example,
                        // 30,000,000 of 120,000,000 bytes gives 3,000,000,000 / 120,000,000 = 25
                        // percent; the long arithmetic avoids int overflow.
                        if (tick.ElapsedMilliseconds > 500) { tick.Restart(); Report(new("downloading", "Downloading an update in the background…", (int)(done * 100 / release.Size), release.Version)); }
                    }
                    await output.FlushAsync(ct);
                    // Flushing to disk and closing the stream before verification means the checks
                    // read the complete, unlocked file.
                    output.Flush(true);
                }
                Report(new("verifying", "Verifying the update and its Windows publisher…", 100, release.Version));
                await VerifyAsync(partial, release, ct);
                // The final name only ever receives a file that has passed verification, replacing
                // any existing one.
                File.Move(partial, target, true);
                ReadyFile = target;
                Report(new("ready", "Update ready. It will install after your work is finished and the app is idle.", 100, release.Version));
            }
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// Re-reads and re-verifies the release envelope and the ready installer right before it is started.
    /// </summary>
    public async Task VerifyReadyAsync(CancellationToken ct)
    {
        // Throws unless a prior CheckAsync completed a download.
        if (ReadyFile == null || Available == null || envelope == null) throw new InvalidOperationException("No verified update is ready.");
        // This checks the stored envelope text again; it does not fetch a new one from the feed.
        UpdateCatalog.Verify(envelope, signing.PublicKey, product, current);
        await VerifyAsync(ReadyFile, Available, ct);
    }

    private async Task VerifyAsync(string path, NativeRelease release, CancellationToken ct)
    {
        await UpdateCatalog.VerifyFileAsync(path, release, ct);
        // The release's own checks run first. The publisher check runs on the thread pool because
        // it is synchronous.
        await Task.Run(() => WindowsPublisher.Verify(path, signing.Publisher), ct);
    }

    public async Task<Process> StartInstallerAsync(string reportPath, CancellationToken ct)
    {
        // The backoff is written before verification and launch. A failure at any later step still
        // delays the next automatic attempt by an hour.
        AutomaticInstallAfter = DateTimeOffset.UtcNow.AddHours(1);
        string backoff = Path.Combine(directory, "install-backoff.json");
        UpdateCatalog.Inside(directory, backoff);
        await File.WriteAllTextAsync(backoff, AutomaticInstallAfter.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture), ct);
        await VerifyReadyAsync(ct);
        using Process parent = Process.GetCurrentProcess();
        string ticket = Path.Combine(directory, "handoff-" + Guid.NewGuid().ToString("N") + ".json");
        UpdateCatalog.Inside(directory, ticket);
        // The ticket carries the verified envelope, so the new executable receives the same signed
        // data this process accepted.
        UpdateHandoff data = new(product.Id, parent.Id, parent.StartTime.ToUniversalTime().Ticks, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), envelope, reportPath);
        await File.WriteAllTextAsync(ticket, JsonSerializer.Serialize(data, UpdateCatalog.Json), ct);
        ProcessStartInfo start = new(ReadyFile) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--background-update");
        start.ArgumentList.Add(ticket);
        Process process = Process.Start(start) ?? throw new IOException("The update installer could not start.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // The child signals that it has prepared by creating the ticket path with a ".ready"
            // suffix. The loop polls every 150 ms for up to 30 seconds.
            while (!File.Exists(ticket + ".ready"))
            {
                // If the child exits without signalling, the call fails and the current process
                // keeps running.
                if (process.HasExited) throw new IOException("The update installer could not prepare. Your current app remains open.");
                await Task.Delay(150, deadline.Token);
            }
            return process;
        }
        catch { process.Dispose(); throw; }
    }

    private static async Task<byte[]> ReadBounded(HttpContent content, int max, CancellationToken ct)
    {
        // A declared length over the limit fails early. When no length is declared the comparison
        // is false, and the loop below enforces the limit.
        if (content.Headers.ContentLength > max) throw new InvalidDataException("Oversized update metadata.");
        await using Stream stream = await content.ReadAsStreamAsync(ct);
        using MemoryStream memory = new();
        byte[] buffer = new byte[8192];
        for (int n; (n = await stream.ReadAsync(buffer, ct)) > 0;)
        {
            // For example, with a limit of 65,536 and 60,000 bytes already buffered, a further
            // 8,192-byte read gives 68,192 and throws before it is stored.
            if (memory.Length + n > max) throw new InvalidDataException("Oversized update metadata.");
            memory.Write(buffer, 0, n);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The client is disposed even when it was supplied to the constructor, so a shared client
    /// cannot be reused afterwards.
    /// </summary>
    public void Dispose() => http.Dispose();
}
