/*
 * Records for admin data read from JSON: a snapshot of counts, billing, offers and audit entries,
 * a paged installation list, and single installations whose snake_case keys are mapped by
 * JsonPropertyName. Installations add display properties built from millisecond Unix timestamps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaRo.Licensing;

public sealed record AdminSnapshot(
    long ServerTime, string Product,
    AdminCounts? Customers, long ActivePcs,
    BillingReadiness? Billing, JsonElement Offers, List<AdminAudit>? Audit,
    AdminInstallationCounts? Installations = null);

public sealed record AdminInstallations(
    List<AdminInstallation>? Items, long Total, int Page, int PageSize, long ServerTime);

public sealed record AdminInstallation(
    string Id, string? Email, string? Version, string? Status,
    [property: JsonPropertyName("first_seen")] long FirstSeen,
    [property: JsonPropertyName("last_seen")] long LastSeen,
    [property: JsonPropertyName("last_use")] long LastUse,
    [property: JsonPropertyName("os_version")] string? OsVersion,
    [property: JsonPropertyName("trial_started")] long TrialStarted,
    [property: JsonPropertyName("trial_end")] long TrialEnd)
{
    /// <summary>
    /// A timestamp of zero or below counts as absent; other values are Unix milliseconds shown in
    /// local time.
    /// </summary>
    static string Date(long at) =>
        at <= 0 ? "Not reported" : DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("MMM d, yyyy HH:mm");
    public string Account => string.IsNullOrWhiteSpace(Email) ? "Anonymous trial" : Email!;
    /// <summary>
    /// Keeps at most the first 12 characters; shorter ids are returned whole.
    /// </summary>
    public string InstallationId => Id[..Math.Min(12, Id.Length)];
    public string TrialExpiry => Date(TrialEnd);
    public string InstalledDate => Date(TrialStarted);
    public string LastUsed => Date(LastUse);
    public string LastCheckIn => Date(LastSeen);
    public string TrialStatus
    {
        get
        {
            if (TrialEnd <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return "Trial ended";
            // Rounds remaining time up to whole days, at least 1. For example, 103,680,000 ms (1.2
            // days) gives "2 days left".
            var days = Math.Max(1, (int)Math.Ceiling((TrialEnd - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 86_400_000d));
            return $"{days} days left";
        }
    }
}
