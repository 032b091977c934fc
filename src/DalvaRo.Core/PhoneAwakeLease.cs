namespace DalvaRo.Core;

/// <summary>Android Stay awake state recorded for one device: original and applied values.</summary>
public sealed record PhoneAwakeRecord(string Serial, int? Original, int Applied);

/// <summary>Single owner for ZALDEREN Phone Sync's temporary phone-awake setting.</summary>
public sealed class PhoneAwakeLease(string status, Func<Task<string>> release)
{
    bool released;
    /// <summary>User-facing safety status.</summary>
    public string Status { get; } = status;
    /// <summary>Runs the release action once; later calls report that protection was released.</summary>
    public async Task<string> ReleaseAsync()
    {
        if (released) return "Keep-awake protection released.";
        var message = await release();
        released = true;
        return message;
    }
    /// <summary>Apple cannot be monitored through this public controller surface.</summary>
    public static PhoneAwakeLease ManualApple() => new("Keep awake: Auto-Lock Never confirmed manually; Windows cannot monitor the Apple screen", () => Task.FromResult("Manual Auto-Lock setting is not controlled by ZALDEREN Phone Sync. Restore it on your device when finished."));
    /// <summary>Android Stay awake is confirmed manually by the user.</summary>
    public static PhoneAwakeLease Manual() => new("Keep awake: phone Stay awake was confirmed manually; Windows cannot monitor its screen", () => Task.FromResult("Manual keep-awake: the phone setting is not controlled or monitored by Windows."));
}
