namespace DalvaRo.Core;

/// <summary>A connected phone or tablet.</summary>
public record PhoneDevice(
    string Serial,
    string Model,
    string Manufacturer,
    SamsungFormFactor FormFactor = SamsungFormFactor.Unknown,
    string AndroidVersion = "",
    int? AndroidApi = null,
    PhoneTransport Transport = PhoneTransport.Adb,
    PhonePlatform Platform = PhonePlatform.Android)
{
    /// <summary>True for Apple mobile devices.</summary>
    public bool IsApple => Platform == PhonePlatform.Apple;

    /// <summary>True when cleanup on the device is allowed (Android only).</summary>
    public bool AllowsCleanup => Platform == PhonePlatform.Android;

    /// <summary>Short operating-system label.</summary>
    public string PlatformLabel => IsApple ? "iOS / iPadOS" : Platform switch
    {
        PhonePlatform.Android => AndroidLabel,
        _ => "Portable device"
    };

    /// <summary>Readable phone/tablet type without concealing Android versus iOS.</summary>
    public string TypeLabel => FormFactor switch
    {
        SamsungFormFactor.Phone => "Phone",
        SamsungFormFactor.Tablet => "Tablet",
        _ => IsApple ? "Apple device" : "Phone or tablet"
    };

    /// <summary>Readable Android version.</summary>
    public string AndroidLabel => string.IsNullOrWhiteSpace(AndroidVersion) ? "Android" : "Android " + AndroidVersion;

    /// <summary>Label shown to the user.</summary>
    public string DisplayName => $"{Model} · {TypeLabel} · {PlatformLabel} · {Serial}";
}
