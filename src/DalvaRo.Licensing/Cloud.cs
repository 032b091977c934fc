namespace DalvaRo.Licensing;

/// <summary>One installation event with its sequence number, kind, timestamp and app version.</summary>
public sealed record InstallationEvent(long Sequence, string Kind, long At, string Version);

/// <summary>Runtime facts about the installation: machine hash, app version and operating
/// system version.</summary>
public sealed record InstallationEnvironment(string MachineHash, string Version, string OsVersion);

/// <summary>What the cloud sends back for an installation: the acknowledged sequence, the
/// license state and the lease.</summary>
public sealed record InstallationReceipt(
    string InstallationId,
    long AcknowledgedSequence,
    LicenseState State,
    string Lease);
