/*
 * Keeps a device-bound licence for a Windows installation and, optionally, a signed-in account,
 * and decides whether device media features may be used. All persistent state lives in one
 * immutable activation record. Every change replaces it with a `with` copy and writes it through
 * the injected vault. Leases stored there are verified again at construction. Public operations
 * that change state take one semaphore, so reporting, refreshing, sign-in and deactivation never
 * interleave, and the private Core methods assume the caller already holds it. Time comes from
 * server-reported values plus monotonic elapsed ticks, so turning the local clock back cannot
 * extend access.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalvaRo.Licensing;

/// <summary>
/// Holds the service endpoint and the lease verification keys. The constructor calls Validate, so
/// an instance with a bad endpoint cannot produce a client.
/// </summary>
public sealed record LicenseConfiguration(string Endpoint, Dictionary<string, string> Keys)
{
    public Uri Validate(bool allowLoopback = false)
    {
        // Accepts only an absolute URI with no user info, query or fragment, whose path is exactly
        // /samsung-sync once trailing slashes are trimmed. For example "/samsung-sync/" passes and
        // "/samsung-sync/v1" fails.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath.TrimEnd('/') != "/samsung-sync")
        {
            throw new InvalidDataException("The licensing service configuration is invalid.");
        }

        // Only an IP literal counts as loopback, so a host name such as "localhost" is rejected
        // even when allowLoopback is true.
        var loopback = IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
        // The authority must equal the fixed https authority. The only exception is plain http to
        // a loopback address, and only when the caller opts in.
        if (uri.GetLeftPart(UriPartial.Authority) != "https://messenger.sync-vendor.example" &&
            (!allowLoopback || !loopback || uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidDataException("The licensing service is not trusted.");
        }

        if (Keys.Count == 0)
        {
            throw new InvalidDataException("The licensing public key is not configured.");
        }

        return uri;
    }
}

/// <summary>
/// Every request goes to the validated endpoint's authority, and every verified lease is bound to
/// the device id derived from the stored private key.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// Initial and maximum count of 1 make this a single async lock around all work that mutates
    /// the activation.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly HttpClient http;
    private readonly IProtectedVault vault;
    private readonly LicenseConfiguration configuration;
    private readonly Uri endpoint;
    private readonly TimeProvider time;
    /// <summary>
    /// Persisted record that is never mutated in place. Each change assigns a new copy and is
    /// followed by Save.
    /// </summary>
    private CustomerActivation activation;
    /// <summary>
    /// Account claims from the last verified account lease. Null means the account grants no
    /// access.
    /// </summary>
    private LicenseClaims? claims;
    private InstallationEnvironment? installationEnvironment;
    /// <summary>
    /// Trial claims from the last verified installation lease. These apply only while the user is
    /// not signed in.
    /// </summary>
    private LicenseClaims? installationClaims;
    /// <summary>
    /// Last trusted server time. Paired with the monotonic timestamp below, it lets EffectiveNow
    /// advance without trusting the wall clock.
    /// </summary>
    private long anchorTime;
    private long anchorTimestamp;
    /// <summary>
    /// Server time minus local time, in milliseconds. It is added to local time when stamping
    /// signed requests.
    /// </summary>
    private long requestOffset;
    /// <summary>
    /// Wall-clock reading taken at the last successful verification in this process.
    /// ClockNeedsRefresh compares against it.
    /// </summary>
    private long verifiedWallTime;
    private long verifiedWallTimestamp;
    private bool verifiedInThisProcess;

    public bool InstallationRegistered => activation.InstallationState is not null;
    /// <summary>
    /// Sequence counts every event ever recorded, so this stays true even after all events have
    /// been delivered.
    /// </summary>
    public bool HasInstallationHistory => activation.Sequence > 0;
    public long InstallationTrialEndsAt => activation.InstallationState?.TrialEndsAt ?? 0;
    public long InstallationTrialStartedAt => activation.InstallationState?.TrialStartedAt ?? 0;
    public long PendingInstallationEvents => activation.Events?.Count ?? 0;

    public void ConfigureInstallation(InstallationEnvironment environment)
    {
        // The machine hash must be 64 lowercase hex characters. The version must have three
        // numeric parts of up to four digits with no leading zeros, so "1.20.3" passes and
        // "01.2.3" fails. The OS text must be at most 160 characters with no control characters.
        // Nothing is sent here; the environment is only stored for later reports.
        if (environment.MachineHash.Length != 64 || environment.MachineHash.Any(c => !char.IsAsciiHexDigitLower(c)) ||
            !Regex.IsMatch(environment.Version, @"^(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})$") ||
            environment.OsVersion.Length > 160 || environment.OsVersion.Any(char.IsControl))
        {
            throw new InvalidDataException("Windows installation identity is invalid.");
        }
        installationEnvironment = environment;
    }

    public async Task RecordInstallationAsync(string kind, string version, DateTimeOffset at, CancellationToken ct)
    {
        if ((kind is not ("installed" or "updated" or "uninstalled" or "launched")) ||
            !Version.TryParse(version, out _)) throw new ArgumentException("Invalid installation event.");
        await gate.WaitAsync(ct);
        try
        {
            // Builds a new list so the record in `activation` keeps its old list until the new
            // record is assigned.
            var events = activation.Events is null
                ? [] : new List<InstallationEvent>(activation.Events);
            // At most 1000 undelivered events are queued; after that a report must succeed before
            // more can be recorded.
            if (events.Count >= 1000) throw new IOException(
                "Installation reports are waiting for delivery. Connect to the internet and retry before adding more installation history.");
            // Sequence numbers start at 1 for a fresh activation. The checked arithmetic throws
            // instead of wrapping at long.MaxValue.
            var id = checked(activation.Sequence + 1);
            events.Add(new(id, kind, at.ToUnixTimeMilliseconds(), version));
            activation = activation with { Sequence = id, Events = events };
            // The event is persisted now but only sent by a later report.
            Save();
        }
        finally { gate.Release(); }
    }

    public async Task ReportInstallationAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await ReportInstallationCoreAsync(ct);
        }
        finally
        {
            gate.Release();
            // Listeners are notified even when the report fails, because earlier batches may
            // already have been saved.
            Notify();
        }
    }

    private LicenseClaims VerifyInstallation(string lease, LicenseState state, long now)
    {
        // The lease must verify against the configured keys for this device, with subject
        // "installation:" plus the device id, at the given time.
        var verified = LicenseProtocol.Verify(lease, configuration.Keys, Device,
            "installation:" + Device, now, "https://messenger.sync-vendor.example/samsung-sync");
        // Both the signed claims and the unsigned state must say trial, the signed access end must
        // equal the state's trial end, and the trial must last exactly 7 × 24 × 60 × 60 × 1000 =
        // 604,800,000 ms.
        if (verified.Plan != "trial" || state.Plan != "trial" || verified.AccessUntil != state.TrialEndsAt ||
            state.TrialEndsAt - state.TrialStartedAt != checked(7L * 24L * 60L * 60L * 1000L))
        {
            throw new InvalidDataException("The installation trial could not be verified.");
        }
        return verified;
    }

    /// <summary>
    /// Fetches the health document to re-anchor trusted time before a signed request, so the
    /// request timestamp carries a fresh server offset.
    /// </summary>
    private async Task RefreshServiceTimeAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            endpoint.GetLeftPart(UriPartial.Authority) + "/samsung-sync/health");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[1024];
        int count;
        while ((count = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The size is checked before writing, so a body over 4096 bytes fails. For example,
            // 4000 bytes already buffered plus a 1024-byte read is rejected.
            if (memory.Length + count > 4096) throw new InvalidDataException("The service time response is invalid.");
            memory.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(memory.ToArray());
        var root = document.RootElement;
        // GetProperty throws if a field is absent, so a reply missing ok, product or serverTime
        // fails too.
        if (!root.GetProperty("ok").GetBoolean() || root.GetProperty("product").GetString() != "dalvaro")
        {
            throw new InvalidDataException("The installation service could not be verified.");
        }
        ObserveServer(root.GetProperty("serverTime").GetInt64());
    }

    // Deliver one bounded batch per request.
    private async Task ReportInstallationCoreAsync(CancellationToken ct)
    {
        // ConfigureInstallation must have been called first.
        var environment = installationEnvironment ?? throw new InvalidOperationException(
            "Configure the Windows installation before reporting.");
        await RefreshServiceTimeAsync(ct);
        InstallationReceipt receipt;
        do
        {
            // Sends the 25 oldest pending events. With 60 pending events numbered 1 to 60, the
            // requests carry 1–25, 26–50 and 51–60, and each is expected to acknowledge 25, 50 and
            // 60 in turn.
            var events = (activation.Events ?? []).Take(25).ToArray();
            // An empty queue still sends one request, which registers the installation and expects
            // the acknowledgement to stay unchanged.
            var expected = events.Length == 0 ? activation.Acknowledged : events[^1].Sequence;
            receipt = await SendAsync<InstallationReceipt>("/v1/installations/report",
                new { installationPublicKey = LicenseProtocol.PublicKeyPem(activation.PrivateKey),
                    machineHash = environment.MachineHash, appVersion = environment.Version,
                    osVersion = environment.OsVersion, platform = "windows", globalSequence = activation.Sequence,
                    events }, false, ct, installationProof: true);
            // A receipt for another installation, or one that acknowledges anything other than the
            // last event sent, aborts the whole report.
            if (receipt.InstallationId != Device || receipt.AcknowledgedSequence != expected ||
                receipt.AcknowledgedSequence > activation.Sequence)
            {
                throw new InvalidDataException("The installation report acknowledgement is invalid.");
            }
            LicenseClaims? verified = null;
            // A lease may be missing only when the reported plan is not trial. It is verified at
            // the server's time, not the local clock.
            if (receipt.Lease is not null)
            {
                verified = VerifyInstallation(receipt.Lease, receipt.State, receipt.State.ServerTime);
            }
            else if (receipt.State.Plan == "trial")
            {
                throw new InvalidDataException("The service did not return a signed installation trial.");
            }
            ObserveServer(receipt.State.ServerTime);
            // Marks a verification in this process, which makes EffectiveNow stop using the local
            // clock and gives ClockNeedsRefresh a fresh anchor.
            verifiedWallTime = time.GetUtcNow().ToUnixTimeMilliseconds();
            verifiedWallTimestamp = time.GetTimestamp(); verifiedInThisProcess = true;
            // Drops the acknowledged events and sets both stored times to the server time.
            activation = activation with {
                InstallationLease = receipt.Lease, InstallationState = receipt.State,
                Acknowledged = receipt.AcknowledgedSequence,
                Events = (activation.Events ?? []).Where(e => e.Sequence > receipt.AcknowledgedSequence).ToList(),
                TrustedTime = receipt.State.ServerTime, ObservedTime = receipt.State.ServerTime };
            // Saving after every batch keeps delivered progress if a later batch fails.
            Save();
            installationClaims = verified;
        } while (activation.Events is { Count: > 0 });
    }

    /// <summary>
    /// Shows the account state when signed in and the installation state otherwise. The fallback
    /// has plan "none" and zero times.
    /// </summary>
    public LicenseState State => (SignedIn ? activation.State : activation.InstallationState) ??
        new("", "none", 0, 0, false, "none", false, false, 0, 0);
    /// <summary>
    /// Recomputed from the private key on every access.
    /// </summary>
    public string Device => LicenseProtocol.DeviceId(activation.PrivateKey);
    public bool SignedIn => activation.Session is not null && activation.Subject is not null;
    public bool ClockNeedsRefresh
    {
        get
        {
            // Within this process, the anchor is the wall time at verification plus the monotonic
            // elapsed time. Otherwise it is the persisted ObservedTime. For example, verified at
            // 1,000,000 ms with 10 minutes elapsed, the anchor is 1,600,000. A local reading of
            // 1,500,000 plus 60,000 stays below it, so the result is true.
            var anchor = verifiedInThisProcess
                ? verifiedWallTime + (long)time.GetElapsedTime(verifiedWallTimestamp).TotalMilliseconds
                : activation.ObservedTime;
            return time.GetUtcNow().ToUnixTimeMilliseconds() + 60_000 < anchor;
        }
    }
    /// <summary>
    /// Takes the largest of the local clock (ignored once verified in this process), the persisted
    /// ObservedTime, and the trusted anchor plus monotonic elapsed time. As a result it never drops
    /// below the last observed time.
    /// </summary>
    public long EffectiveNow => Math.Max(verifiedInThisProcess ? 0 : time.GetUtcNow().ToUnixTimeMilliseconds(),
        Math.Max(activation.ObservedTime, anchorTime + (long)time.GetElapsedTime(anchorTimestamp).TotalMilliseconds));
    private LicenseClaims? CurrentClaims => SignedIn ? claims : installationClaims;
    /// <summary>
    /// Requires a clock within tolerance, and a token expiry and access end that are both strictly
    /// later than EffectiveNow.
    /// </summary>
    public bool CanUseDeviceMedia => !ClockNeedsRefresh && CurrentClaims is { } c && c.Exp > EffectiveNow && c.AccessUntil > EffectiveNow;
    public DateTimeOffset? AccessExpiresAt => CurrentClaims is { } c ? DateTimeOffset.FromUnixTimeMilliseconds(c.AccessUntil) : null;

    public event EventHandler? Changed;

    public LicenseClient(LicenseConfiguration configuration, IProtectedVault vault,
        HttpMessageHandler? handler = null, TimeProvider? timeProvider = null, bool allowLoopback = false)
    {
        this.configuration = configuration;
        // Validation runs before the vault is read, so a bad configuration fails without touching
        // storage.
        endpoint = configuration.Validate(allowLoopback);
        this.vault = vault;
        time = timeProvider ?? TimeProvider.System;
        // The client it creates does not follow redirects. An injected handler is not disposed
        // along with the HttpClient.
        http = handler is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(15);
        var bytes = vault.Read();
        // With no stored activation, a new private key is generated, which gives this installation
        // a new device id.
        activation = bytes is null
            ? new(LicenseProtocol.CreatePrivateKey(), null, null, null, null, 0, 0, null, null, 0, 0, null)
            : CommerceJson.Read<CustomerActivation>(bytes);
        // Evaluates Device once so any failure to derive the id from the stored key surfaces in
        // the constructor.
        _ = Device;
        // Trusted time restarts from the persisted value, with a new monotonic starting point for
        // this process.
        anchorTime = activation.TrustedTime;
        anchorTimestamp = time.GetTimestamp();
        // Only a newly created activation is written here.
        if (bytes is null) Save();
        if (SignedIn && activation.Lease is not null)
        {
            try
            {
                // Offline use is bounded by the last signed lease and the cached
                // trusted time.
                claims = LicenseProtocol.Verify(activation.Lease, configuration.Keys, Device,
                    activation.Subject!, EffectiveNow, "https://messenger.sync-vendor.example/samsung-sync");
            }
            catch (InvalidDataException) { claims = null; }
        }
        if (activation.InstallationLease is not null)
        {
            try
            {
                // A missing installation state falls back to plan "none", which the trial check in
                // VerifyInstallation rejects.
                installationClaims = VerifyInstallation(activation.InstallationLease,
                    activation.InstallationState ?? new("", "none", 0, 0, false, "none", false, false, 0, 0),
                    EffectiveNow);
            }
            catch (InvalidDataException) { installationClaims = null; }
        }
    }

    /// <summary>
    /// Writes the whole record every time.
    /// </summary>
    private void Save() => vault.Write(JsonSerializer.SerializeToUtf8Bytes(activation, CommerceJson.Options));
    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    private void ObserveServer(long serverTime)
    {
        // Times that are zero, negative or beyond this upper limit are rejected before they can
        // move any anchor.
        if (serverTime <= 0 || serverTime > 253_402_300_799_000)
        {
            throw new InvalidDataException("The service returned an invalid time.");
        }
        anchorTime = serverTime;
        anchorTimestamp = time.GetTimestamp();
        // If the server reports 1,000,500 while the local clock reads 1,000,000, later requests
        // are stamped 500 ms ahead of the local clock.
        requestOffset = serverTime - time.GetUtcNow().ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Posts the JSON body to /samsung-sync plus the route. When a bearer token or an installation
    /// proof is requested, the request is signed over path, body, timestamp and nonce with the
    /// private key.
    /// </summary>
    private async Task<T> SendAsync<T>(string route, object data, bool authenticated, CancellationToken ct,
        bool installationProof = false)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(data, CommerceJson.Options);
        var path = "/samsung-sync" + route;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint.GetLeftPart(UriPartial.Authority) + path));
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (authenticated || installationProof)
        {
            // An authenticated call without a session fails before any network traffic.
            if (authenticated && !SignedIn) throw new CommerceException(
                "Verify your email to subscribe or restore your subscription. Your PC trial starts at installation.",
                "sign_in_required", 401);
            // Uses local time shifted by the last server offset, so the request carries the
            // service's clock rather than the device's.
            var timestamp = time.GetUtcNow().ToUnixTimeMilliseconds() + requestOffset;
            var nonce = LicenseProtocol.Base64Url(RandomNumberGenerator.GetBytes(24));
            if (authenticated)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", activation.Session!);
            }
            request.Headers.Add("X-RenviTor-Time", timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-RenviTor-Nonce", nonce);
            request.Headers.Add("X-RenviTor-Proof",
                LicenseProtocol.RequestProof(activation.PrivateKey, path, body, timestamp, nonce));
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Responses over 64 KiB are rejected, whether or not the call succeeded.
            if (memory.Length + count > 65_536) throw new InvalidDataException("The service response is too large.");
            memory.Write(buffer, 0, count);
        }
        if (!response.IsSuccessStatusCode)
        {
            // These defaults stay when the error body is not JSON. A server message is used only
            // if it is a string shorter than 600 characters.
            var message = "The account service could not complete this request. Try again later.";
            var code = "service_unavailable";
            try
            {
                using var error = JsonDocument.Parse(memory.ToArray());
                if (error.RootElement.TryGetProperty("error", out var value) &&
                    value.GetString() is { Length: < 600 } safe)
                {
                    message = safe;
                }
                if (error.RootElement.TryGetProperty("code", out var errorCode))
                {
                    code = errorCode.GetString() ?? code;
                }
            }
            catch (JsonException) { }
            // The session is cleared only for an authenticated call that the service rejects with
            // 401 and code sign_in_required.
            if (authenticated && response.StatusCode == HttpStatusCode.Unauthorized && code == "sign_in_required")
            {
                ClearSession();
            }
            throw new CommerceException(message, code, (int)response.StatusCode);
        }
        return CommerceJson.Read<T>(memory.ToArray());
    }

    public async Task<ActivationChallenge> RequestCodeAsync(string email, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Registers the installation or flushes pending events first, so the trial is on
            // record before sign-in starts.
            if (installationEnvironment is not null && (!InstallationRegistered || PendingInstallationEvents > 0))
            {
                await ReportInstallationCoreAsync(ct);
            }
            var challenge = await SendAsync<ActivationChallenge>("/v1/auth/request", new
            {
                email,
                installationPublicKey = LicenseProtocol.PublicKeyPem(activation.PrivateKey)
            }, false, ct);
            ObserveServer(challenge.ServerTime);
            return challenge;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task VerifyCodeAsync(string challenge, string code, bool transfer, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The signature proves the device holds its private key for this specific challenge
            // and code.
            var proof = LicenseProtocol.Sign(activation.PrivateKey,
                $"DALVARO-ACTIVATE/1\n{challenge}\n{code}");
            var reply = await SendAsync<ActivationReply>("/v1/auth/verify",
                new { challenge, code, devicePossessionProof = proof, transferLicence = transfer }, false, ct);
            // The session must be 43 characters from the URL-safe base64 alphabet, and the subject
            // must parse as a GUID.
            if (reply.Session.Length != 43 || reply.Session.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')) ||
                !Guid.TryParse(reply.Subject, out _))
            {
                throw new InvalidDataException("The activation reply is invalid.");
            }
            claims = null;
            ObserveServer(reply.ServerTime);
            // The old lease and state are dropped and saved before refreshing. If the refresh
            // fails, the user stays signed in but has no claims.
            activation = activation with { Session = reply.Session, Subject = reply.Subject, Lease = null, State = null };
            Save();
            await RefreshCoreAsync(ct);
        }
        finally
        {
            gate.Release();
            Notify();
        }
    }

    /// <summary>
    /// Re-anchors time against the health document, then fetches the account licence with the
    /// bearer session.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken ct)
    {
        LicenseReply reply;
        LicenseClaims? verified = null;
        using (var request = new HttpRequestMessage(HttpMethod.Get,
            endpoint.GetLeftPart(UriPartial.Authority) + "/samsung-sync/health"))
        {
            using var timeResponse = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            timeResponse.EnsureSuccessStatusCode();
            await using var input = await timeResponse.Content.ReadAsStreamAsync(ct);
            using var memory = new MemoryStream();
            var buffer = new byte[1024];
            int count;
            while ((count = await input.ReadAsync(buffer, ct)) > 0)
            {
                if (memory.Length + count > 4096)
                {
                    throw new InvalidDataException("The service time response is invalid.");
                }
                memory.Write(buffer, 0, count);
            }
            using var document = JsonDocument.Parse(memory.ToArray());
            var root = document.RootElement;
            if (!root.GetProperty("ok").GetBoolean() || root.GetProperty("product").GetString() != "dalvaro")
            {
                throw new InvalidDataException("The account service could not be verified.");
            }
            ObserveServer(root.GetProperty("serverTime").GetInt64());
        }
        reply = await SendAsync<LicenseReply>("/v1/licence", new { }, true, ct);
        if (reply.Lease is not null)
        {
            // The lease is bound to this device and the account subject, verified at the server's
            // time, and its plan must match the reported state.
            verified = LicenseProtocol.Verify(reply.Lease, configuration.Keys, Device,
                activation.Subject!, reply.State.ServerTime, "https://messenger.sync-vendor.example/samsung-sync");
            if (verified.Plan != reply.State.Plan)
            {
                throw new InvalidDataException("The access pass does not match the account status.");
            }
        }
        else if (reply.State.Plan is "trial" or "subscribed")
        {
            throw new InvalidDataException("The service did not supply a signed access pass.");
        }
        ObserveServer(reply.State.ServerTime);
        verifiedWallTime = time.GetUtcNow().ToUnixTimeMilliseconds(); verifiedWallTimestamp = time.GetTimestamp(); verifiedInThisProcess = true;
        activation = activation with { Lease = reply.Lease, State = reply.State,
            TrustedTime = reply.State.ServerTime, ObservedTime = reply.State.ServerTime };
        Save();
        claims = verified;
    }

    /// <summary>
    /// The installation report runs first. If it throws, the account refresh is skipped.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (installationEnvironment is not null) await ReportInstallationCoreAsync(ct);
            if (SignedIn) await RefreshCoreAsync(ct);
        }
        finally
        {
            gate.Release();
            Notify();
        }
    }

    public async Task EnsureAccessAsync(CancellationToken ct)
    {
        // Refreshes when media use is not currently allowed or when six hours (21,600,000 ms) have
        // passed since the last trusted time.
        if ((SignedIn || installationEnvironment is not null) && (!CanUseDeviceMedia ||
            EffectiveNow - activation.TrustedTime >= 6L * 60L * 60L * 1000L))
        {
            try { await RefreshAsync(ct); }
            catch (Exception error) when ((error is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // An unexpired lease and trusted time are bounded, device-bound offline authority.
                if (!CanUseDeviceMedia)
                {
                    throw new CommerceException("Connect to the internet and refresh your Samsung Sync access before starting this operation.", "refresh_required", 402);
                }
            }
        }
        if (!CanUseDeviceMedia)
        {
            // The trial-ended message applies only when a trial end is known and already passed.
            // Any other failure asks the user to go online.
            throw new CommerceException(State.TrialEndsAt > 0 && State.TrialEndsAt <= EffectiveNow
                ? "Your seven-day trial has ended. Open Account & subscription to subscribe. Saved PC files and backup restoration remain available."
                : "Connect to the internet to verify this installation and its original seven-day trial.",
                "subscription_required", 402);
        }
        // Moves ObservedTime forward and persists it, so the next launch cannot start from an
        // earlier time.
        activation = activation with { ObservedTime = EffectiveNow };
        Save();
    }

    public Task<BillingOffers> OffersAsync(CancellationToken ct) =>
        SendAsync<BillingOffers>("/v1/offers", new { }, true, ct);

    public async Task<Uri> BillingUrlAsync(bool portal, string interval, CancellationToken ct)
    {
        // An interval is required only for checkout. The portal request sends an empty body.
        if (!portal && interval is not ("month" or "year"))
        {
            throw new ArgumentException("Choose monthly or annual billing.");
        }
        var root = await SendAsync<JsonElement>(portal ? "/v1/portal" : "/v1/checkout",
            portal ? new { } : new { interval }, true, ct);
        return ValidateBillingUrl(root.GetProperty("url").GetString() ?? "", portal);
    }

    public static Uri ValidateBillingUrl(string value, bool portal)
    {
        // The URL must be at most 8192 characters and use https on port 443, with no user info,
        // and its host must be the exact billing host for the requested flow.
        if (value.Length > 8192 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0 ||
            uri.Host != (portal ? "billing.stripe.com" : "checkout.stripe.com"))
        {
            throw new InvalidDataException("The payment link could not be verified.");
        }
        return uri;
    }

    /// <summary>
    /// Removes only the account fields. The private key, installation state and pending events are
    /// kept.
    /// </summary>
    private void ClearSession()
    {
        claims = null;
        activation = activation with { Session = null, Subject = null, Lease = null, State = null };
        Save();
        Notify();
    }

    public async Task DeactivateAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // If the service call throws, the local session is left in place.
            if (SignedIn) await SendAsync<JsonElement>("/v1/deactivate", new { }, true, ct);
            ClearSession();
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose() => http.Dispose();
}
