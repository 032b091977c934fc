/*
 * Client for owner-only administration calls against the licensing service, plus the customer row
 * it returns. The constructor checks the staff token, device key and role before it stores
 * anything. Every call goes through Send, which adds the bearer token and device header and uses
 * GET when there is no body and JSON POST when there is one. Send maps 401 and 403 to specific
 * errors, reads at most 1 MiB of body, and deserializes it through CommerceJson.Read. Customer
 * rows convert snake_case fields and derive display dates and a status label.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalvaRo.Licensing;

/// <summary>
/// Timestamps are Unix milliseconds, and the int flags count as set when nonzero; fields without
/// JsonPropertyName rely on the Web options' case-insensitive matching.
/// </summary>
public sealed record AdminCustomer(string Id, string Email, [property: JsonPropertyName("trial_end")] long TrialEnd,
    [property: JsonPropertyName("paid_until")] long PaidUntil, [property: JsonPropertyName("billing_status")] string BillingStatus,
    [property: JsonPropertyName("active_pcs")] int ActivePcs, int Suspended,
    [property: JsonPropertyName("billing_blocked")] int BillingBlocked, [property: JsonPropertyName("grant_until")] long? GrantUntil,
    [property: JsonPropertyName("grant_reason")] string GrantReason,
    [property: JsonPropertyName("risk_held")] int RiskHeld = 0){
    /// <summary>
    /// Zero or negative means no date, so Date(0) yields "—".
    /// </summary>
    static string Date(long value) => value <= 0 ? "—" :
        DateTimeOffset.FromUnixTimeMilliseconds(value).ToLocalTime().ToString("MMM d, yyyy");
    public string TrialExpiry => Date(TrialEnd);
    /// <summary>
    /// A null grant counts as 0, so PaidUntil 5000 with no grant formats 5000.
    /// </summary>
    public string AccessExpiry => Date(Math.Max(PaidUntil, GrantUntil ?? 0));
    /// <summary>
    /// Checked in order: suspension, then billing block or risk hold, then grant, paid and trial
    /// against current UTC milliseconds; a null GrantUntil compares false and falls through.
    /// </summary>
    public string Status => Suspended != 0 ? "Suspended" :
        (BillingBlocked != 0 || RiskHeld != 0) ? "Payment review" :
        GrantUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "Owner-granted access" :
        PaidUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "Subscribed" :
        TrialEnd > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "Free trial" : "Trial expired";
}
public sealed record AdminCustomers(List<AdminCustomer> Items, long Total, int Page, int PageSize);
public sealed class SamsungSyncAdminClient : IDisposable
{
    readonly StaffConnection connection; readonly Uri endpoint; readonly HttpClient http;
    public SamsungSyncAdminClient(StaffConnection connection, LicenseConfiguration configuration, HttpMessageHandler? handler = null, bool allowLoopback = false)
    {
        // Token must be 43 URL-safe characters and the device key 64 lowercase hex digits; the
        // role must be exactly "owner".
        if (!Regex.IsMatch(connection.Token, "^[A-Za-z0-9_-]{43}$") || !Regex.IsMatch(connection.DeviceKey, "^[a-f0-9]{64}$") ||
            connection.Role != "owner") throw new ArgumentException("Sign in with your existing ZALDEREN Admin owner account.");
        this.connection = connection;
        endpoint = configuration.Validate(allowLoopback);
        // Redirects are refused, and a supplied handler is not disposed with the client.
        http = handler is null ? new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(15);
    }
    async Task<T> Send<T>(string route, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            endpoint.AbsoluteUri.TrimEnd('/') + "/v1/admin/" + route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.Token);
        request.Headers.Add("X-ZALDEREN-Admin-Device", connection.DeviceKey);
        if (body is not null) request.Content = JsonContent.Create(body, options: CommerceJson.Options);
        // Only headers are awaited here, so the body can be streamed and size-capped below.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new CommerceException("Your ZALDEREN staff session has ended. Sign in again.", "staff_sign_in_required", 401);
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new CommerceException("An enabled ZALDEREN owner account is required.", "owner_required", 403);
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream(); var buffer = new byte[8192]; int read;
        // The limit is checked before each write, so a chunk that would pass 1,048,576 bytes
        // throws.
        while ((read = await input.ReadAsync(buffer, ct)) > 0) { if (memory.Length + read > 1_048_576) throw new InvalidDataException("The administration response is too large."); memory.Write(buffer,0,read); }
        if (!response.IsSuccessStatusCode)
        {
            string message = "Samsung Sync administration is temporarily unavailable. Try again later.";
            // A parseable body with an "error" string under 600 characters replaces the default
            // message; malformed JSON keeps the default.
            try { using var doc = JsonDocument.Parse(memory.ToArray());
                if (doc.RootElement.TryGetProperty("error", out var value) && value.GetString() is {} text && text.Length < 600) message = text; } catch (JsonException) { }
            throw new CommerceException(message, "admin_request_failed", (int)response.StatusCode);
        }
        return CommerceJson.Read<T>(memory.ToArray());
    }
    public Task<AdminSnapshot> SnapshotAsync(CancellationToken ct)=>Send<AdminSnapshot>("snapshot",null,ct);
    public Task<AdminCustomers> CustomersAsync(string search,int page,CancellationToken ct)=>
        Send<AdminCustomers>("customers?search=" + Uri.EscapeDataString(search) + "&page=" + page.ToString(CultureInfo.InvariantCulture),null,ct);
    public Task<AdminInstallations> InstallationsAsync(string search,int page,CancellationToken ct)=>
        Send<AdminInstallations>("installations?search=" + Uri.EscapeDataString(search) + "&page=" + page.ToString(CultureInfo.InvariantCulture),null,ct);
    public Task<JsonElement> ChangeCustomerAsync(string id,string action,long? expires,string? reason,CancellationToken ct)=>
        Send<JsonElement>("customer-access",new{id,action,expires,reason},ct);
    /// <summary>
    /// Only the HttpClient is released; a handler passed in stays open.
    /// </summary>
    public void Dispose()=>http.Dispose();
}
