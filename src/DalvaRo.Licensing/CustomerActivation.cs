namespace DalvaRo.Licensing;

/// <summary>
/// What <see cref="LicenseClient"/> keeps in its <see cref="IProtectedVault"/>: the installation's
/// device key, the account session and lease, the installation trial lease, the trusted clock
/// and the installation events still waiting for delivery.
/// </summary>
public sealed record CustomerActivation(
    string PrivateKey,
    string? Session,
    string? Subject,
    string? Lease,
    LicenseState? State,
    long TrustedTime,
    long ObservedTime,
    string? InstallationLease,
    LicenseState? InstallationState,
    long Sequence,
    long Acknowledged,
    List<InstallationEvent>? Events);
