/*
 * Records carrying staff sessions, admin counts, billing readiness, audit entries and installation
 * counts; the audit and installation records bind to lowercase JSON property names through
 * System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace DalvaRo.Licensing;

public sealed record StaffConnection(string Token, string DeviceKey, string Username, string Role);
public sealed record AdminCounts(long Total, long? Trials, long? Subscribed, long? Suspended);
public sealed record BillingReadiness(bool Ready, string Mode);

public sealed record AdminAudit(
    [property: JsonPropertyName("at")] long At,
    [property: JsonPropertyName("actor")] string Actor,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("detail")] string Detail)
{
    /// <summary>
    /// Formats the Unix-millisecond At as local month, day and time, without the year.
    /// </summary>
    public string When => DateTimeOffset.FromUnixTimeMilliseconds(At).ToLocalTime().ToString("MMM d, HH:mm");
}

/// <summary>
/// Trials is an optional constructor parameter that defaults to 0.
/// </summary>
public sealed record AdminInstallationCounts(
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("installed")] long Installed,
    [property: JsonPropertyName("recent")] long Recent,
    [property: JsonPropertyName("identified")] long Identified,
    [property: JsonPropertyName("trials")] long Trials = 0);
