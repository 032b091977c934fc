using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaRo.Licensing;

/// <summary>
/// One answer from the activation server: the <c>State</c> it reported and
/// the signed <c>Lease</c> string that came with it.
/// </summary>
public sealed record LicenseReply(LicenseState State, string Lease);

/// <summary>
/// What's written into the signed lease, kept as plain values.
/// </summary>
public sealed record LicenseClaims(
    int V,
    string Iss,
    string Aud,
    string? Sub,
    string? Device,
    string Plan,
    long Iat,
    long Exp,
    long AccessUntil,
    List<string> Features);

/// <summary>
/// A billing offer's stored amount, currency, interval and tax behavior.
/// </summary>
public sealed record Offer(
    int Amount,
    string Currency,
    string? Interval,
    string TaxBehavior);

public sealed record BillingOffers(
    bool Ready,
    int TrialDays,
    bool PaymentDetailsRequired,
    int WindowsPcs,
    Dictionary<string, Offer> Offers);

/// <summary>
/// The challenge handed out at the start of an activation, with its expiry
/// and the server's clock at the time it was issued.
/// </summary>
public sealed record ActivationChallenge(
    string Challenge,
    long ExpiresAt,
    long ServerTime);

/// <summary>
/// The server's reply to an activation: the session, the subject if one is
/// known, and the server's clock.
/// </summary>
public sealed record ActivationReply(
    string Session,
    string? Subject,
    long ServerTime);
