/*
 * Drives the USB-debugging code against FakeAdb. FakeAdb scripts the device list, getprop output,
 * the telemetry probe text, files and the stay_on setting, and records every call. The tests cover
 * discovery filtering, parsing of scan records, telemetry parsing, archiving with guarded cleanup,
 * and the keep-awake lease with its journal. Each test gets a temporary root, which Dispose
 * deletes.
 */
using DalvaRo.Core;
using DalvaRo.Tests.Fakes;

namespace DalvaRo.Tests.Core;

public sealed class AdbTests : IDisposable
{
    const string Serial = "R5CT10ABCDE";
    static readonly CancellationToken None = CancellationToken.None;
    readonly FakeAdb adb = new();
    readonly string root = Directory.CreateTempSubdirectory("dalvaro-adb-").FullName;

    public void Dispose() { try { Directory.Delete(root, recursive: true); } catch (IOException) { } }

    /// <summary>
    /// An in-memory journal keyed by serial. A test can seed a record to act as one left behind
    /// when a previous run never released its lease.
    /// </summary>
    sealed class MemoryJournal : IPhoneAwakeJournal
    {
        public readonly Dictionary<string, PhoneAwakeRecord> Records = [];
        public Task<PhoneAwakeRecord?> LoadAsync(string serial, CancellationToken ct) => Task.FromResult(Records.GetValueOrDefault(serial));
        public Task SaveAsync(PhoneAwakeRecord record, CancellationToken ct) { Records[record.Serial] = record; return Task.CompletedTask; }
        public Task ClearAsync(string serial, CancellationToken ct) { Records.Remove(serial); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Discovery_lists_authorized_phones_from_getprop_and_turns_unauthorized_and_watch_devices_into_notices()
    {
        // Four entries: an authorized phone, an unauthorized device, a device whose
        // characteristics say watch, and an emulator.
        adb.Devices = "List of devices attached\r\n" +
            $"{Serial}  device usb:1-1 product:dm1qxeea model:SM_S911B device:dm1q transport_id:1\r\n" +
            "R9ZZ20XYZ  unauthorized usb:1-2 transport_id:2\r\n" +
            "R3WW30WAT  device usb:1-3 model:SM_R930 transport_id:3\r\n" +
            "emulator-5554  device product:sdk_gphone64 model:sdk transport_id:4\r\n\r\n";
        adb.Props[Serial] = "[ro.build.characteristics]: [phone]\r\n[ro.build.version.release]: [14]\r\n[ro.build.version.sdk]: [34]\r\n" +
            "[ro.product.manufacturer]: [samsung]\r\n[ro.product.model]: [SM-S911B]\r\n";
        adb.Props["R3WW30WAT"] = "[ro.build.characteristics]: [nosdcard,watch]\n[ro.product.model]: [SM-R930]\n";

        var (devices, notice) = await AdbTools.DiscoverAsync(FakeAdb.Exe, None, adb);

        // The model comes from getprop ("SM-S911B"), not from the device list's "SM_S911B", and
        // release "14" and SDK 34 come from getprop as well.
        Assert.Equal(new PhoneDevice(Serial, "SM-S911B", "samsung", SamsungFormFactor.Phone, "14", 34, PhoneTransport.Adb, PhonePlatform.Android), Assert.Single(devices));
        Assert.Contains("R9ZZ20XYZ: unlock your phone or tablet and approve USB debugging", notice);
        Assert.Contains("R3WW30WAT: this app manages Android phones and tablets.", notice);
        Assert.DoesNotContain("emulator", notice);
        // The emulator is dropped without a notice, and no adb call is ever made for the
        // unauthorized device or the emulator.
        Assert.DoesNotContain(adb.Calls, call => call.Contains("R9ZZ20XYZ") || call.Contains("emulator"));
    }

    [Fact]
    public void ParseScan_reads_size_time_and_path_records_keeps_media_only_and_rejects_malformed_output()
    {
        // Each record is "size|unix time", a newline, then the path, ended by NUL. The record end
        // is NUL rather than the newline, so a path may itself contain a newline.
        var files = AdbPhoneStorage.ParseScan(
            "2048|1715941800\n/storage/emulated/0/DCIM/Camera/20240517_103000.jpg\0" +
            "10|1715941801\n/storage/emulated/0/Download/notes.txt\0" +
            "99|1715941802\n/storage/emulated/0/WhatsApp/Media/line\nbreak.MP4\0");

        // notes.txt is dropped as non-media. The third column is taken from the folder and the
        // kind from the extension, with upper-case .MP4 still read as Video.
        Assert.Equal(
            [new MediaFile("/storage/emulated/0/DCIM/Camera/20240517_103000.jpg", 2048, DateTimeOffset.FromUnixTimeSeconds(1715941800), "Camera", "Photo"),
             new MediaFile("/storage/emulated/0/WhatsApp/Media/line\nbreak.MP4", 99, DateTimeOffset.FromUnixTimeSeconds(1715941802), "WhatsApp", "Video")],
            files);
        // The four rejected inputs are a missing header, a non-numeric size, a negative size and
        // an extra field; each throws IOException.
        foreach (var bad in new[] { "/storage/emulated/0/a.jpg\0", "x|1\n/a.jpg\0", "-5|1\n/a.jpg\0", "5|1|2\n/a.jpg\0" })
            Assert.Throws<IOException>(() => AdbPhoneStorage.ParseScan(bad));
    }

    [Fact]
    public async Task Telemetry_reads_name_battery_and_shared_storage_from_the_phone_probe()
    {
        // Marker lines split the probe into name, battery and storage sections. USB powered: true
        // gives Charging true, and the df figures are 1K blocks, so 236,000,000 becomes
        // 236,000,000 × 1024 bytes.
        adb.Telemetry = "__ZALDEREN_NAME__\nGalaxy S23 of Ana\n__ZALDEREN_BATTERY__\nCurrent Battery Service state:\n  AC powered: false\n  USB powered: true\n" +
            "  status: 2\n  level: 57\n  scale: 100\n__ZALDEREN_STORAGE__\nFilesystem 1K-blocks Used Available Use% Mounted on\n" +
            "/dev/fuse 236000000 100000000 136000000 43% /storage/emulated\n";

        var telemetry = await new AdbPhoneStorage(FakeAdb.Exe, new(Serial, "SM-S911B", "samsung"), adb).ReadTelemetryAsync(None);

        Assert.Equal((57, true, 236000000L * 1024, 136000000L * 1024, "Galaxy S23 of Ana"),
            (telemetry.BatteryPercent, telemetry.Charging, telemetry.TotalBytes, telemetry.AvailableBytes, telemetry.DeviceName));
        // Here the name "null" gives a null name, level 120 out of 100 gives no percent, status 3
        // with no power lines gives Charging false, and a df line mounted on /x gives no sizes.
        var unknown = DeviceTelemetryParser.Parse("__ZALDEREN_NAME__\nnull\n__ZALDEREN_BATTERY__\n  status: 3\n  level: 120\n  scale: 100\n__ZALDEREN_STORAGE__\n/dev/fuse 10 5 20 50% /x\n");
        Assert.Equal((null, false, null, null, null), (unknown.BatteryPercent, unknown.Charging, unknown.TotalBytes, unknown.AvailableBytes, unknown.DeviceName));
    }

    [Fact]
    public async Task Usb_debugging_storage_scans_archives_through_pull_and_cleanup_keeps_a_changed_original()
    {
        const string shared = "/storage/emulated/0/";
        adb.Put(shared + "DCIM/Camera/a.jpg", "A");
        adb.Put(shared + "Pictures/WhatsApp/w.mp4", "W");
        adb.Put(shared + "Download/x.txt", "not media");
        var phone = new AdbPhoneStorage(FakeAdb.Exe, new(Serial, "SM-S911B", "samsung"), adb);
        var engine = new ArchiveEngine();

        var scan = await phone.ScanAsync(None);
        Assert.True(scan.IsComplete);
        // Every scanned media file is archived with the Remove action; x.txt never enters the
        // scan.
        var session = await engine.ArchiveAsync(phone, scan.Files.Select(f => new TransferChoice(f, MediaAction.Remove)), root, null, None);
        Assert.All(session.Entries, e => Assert.Equal(EntryState.Verified, e.State));
        Assert.Equal(["A", "W"], session.Entries.Select(e => File.ReadAllText(e.LocalPath!)).Order());

        // Changing a.jpg on the phone after it was archived makes cleanup keep it and mark its
        // entry Failed, while w.mp4 is removed.
        adb.Put(shared + "DCIM/Camera/a.jpg", "Z");
        await engine.CleanupAsync(phone, session, "REMOVE 2", null, None);

        Assert.Equal([shared + "DCIM/Camera/a.jpg", shared + "Download/x.txt"], adb.Files.Keys.Order());
        Assert.Equal(EntryState.Failed, session.Entries.Single(e => e.File.Name == "a.jpg").State);
    }

    [Fact]
    public async Task Keep_awake_sets_stay_on_restores_it_on_release_and_restores_a_setting_left_by_a_crash()
    {
        var journal = new MemoryJournal();
        var manager = new PhoneAwakeManager(adb, journal);
        var lease = await manager.AcquireAsync(FakeAdb.Exe, Serial, None);
        // Acquiring sets stay_on to 2 and journals the previous value 0 with the applied value 2
        // before the lease is returned. Release puts back 0 and clears the record.
        Assert.Equal("2", adb.StayOn);
        Assert.Equal(new PhoneAwakeRecord(Serial, 0, 2), journal.Records[Serial]);
        await lease.ReleaseAsync();
        Assert.Equal("0", adb.StayOn);
        Assert.Empty(journal.Records);

        adb.StayOn = "3";
        // This journal record stands for a crashed run: the original setting was absent (null) and
        // 3 was applied. Acquiring keeps the journaled null as the original value, so release
        // removes the setting rather than restoring 3.
        journal.Records[Serial] = new(Serial, null, 3);
        lease = await manager.AcquireAsync(FakeAdb.Exe, Serial, None);
        Assert.Equal(new PhoneAwakeRecord(Serial, null, 2), journal.Records[Serial]);
        Assert.Equal("2", adb.StayOn);
        await lease.ReleaseAsync();
        Assert.Null(adb.StayOn);
        Assert.Empty(journal.Records);

        adb.StayOn = "1";
        // The power dump still reports mStayOn=false after the setting is written, so acquiring
        // throws IOException, puts the setting back to "1" and leaves no journal record.
        adb.Power = "Power Manager State:\n  mStayOn=false\n";
        await Assert.ThrowsAsync<IOException>(() => manager.AcquireAsync(FakeAdb.Exe, Serial, None));
        Assert.Equal("1", adb.StayOn);
        Assert.Empty(journal.Records);
        // A serial containing a space and a semicolon is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AcquireAsync(FakeAdb.Exe, "bad serial;", None));
    }
}
