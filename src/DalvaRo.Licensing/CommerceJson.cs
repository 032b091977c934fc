/*
 * Holds the shared JSON settings for commerce calls and a reader that turns a response body into a
 * typed value, throwing when the body deserializes to null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaRo.Licensing;

public static class CommerceJson
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static T Read<T>(ReadOnlySpan<byte> bytes) => JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("The service returned no data.");
}
public sealed record LicenseState(string Email = "", string Plan = "none", long TrialEndsAt = 0, long PaidUntil = 0,
    bool CancelAtEnd = false, string BillingStatus = "none", bool OwnerGranted = false, bool CheckoutAvailable = false,
    long ServerTime = 0, long TrialStartedAt = 0);
