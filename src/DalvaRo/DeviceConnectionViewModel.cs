using DalvaRo.Core;

namespace DalvaRo.Desktop;

/// <summary>The selected device, whether it is being scanned or ready, and the media found on it.</summary>
public sealed class DeviceConnectionViewModel : Observable
{
    private PhoneDevice? device;
    private bool scanning;
    private bool ready;
    private IReadOnlyList<MediaFile> media = [];

    public PhoneDevice? Device { get => device; private set => Set(ref device, value); }
    public bool Scanning { get => scanning; private set => Set(ref scanning, value); }
    public bool Ready { get => ready; private set => Set(ref ready, value); }
    public IReadOnlyList<MediaFile> Media { get => media; private set => Set(ref media, value); }

    public void SetDevice(PhoneDevice? value) => Device = value;
    public void SetScanning(bool value) => Scanning = value;
    public void SetReadiness(bool value) => Ready = value;
    public void SetMedia(IEnumerable<MediaFile> files) => Media = files.ToList();
}
