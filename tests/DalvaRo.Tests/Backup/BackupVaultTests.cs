/*
 * Runs backups end to end against an in-memory phone. MtpBackupSource scans allowed folders into
 * categories, BackupVault.CreateAsync seals the scanned items into a password-protected folder,
 * and OpenAsync, VerifyAsync and RestoreAsync read that folder back. The constructor seeds the
 * phone with three kinds of files: ones that belong in a backup, ones outside the allowed folders
 * or under Android/data, and three app exports whose declared checksum or size is right or wrong.
 * That lets the tests check both the files copied and the issues recorded. Each test gets its own
 * temporary root, which Dispose deletes.
 */
using System.Security.Cryptography;
using System.Text;
using DalvaRo.Core;
using DalvaRo.Tests.Fakes;

namespace DalvaRo.Tests.Backup;

/// <summary>Backups as BackupView runs them: MtpBackupSource over a phone on USB file transfer, then BackupVault.</summary>
public sealed class BackupVaultTests : IDisposable
{
    const string Password = "correct horse battery", Docs = "/Phone/Documents/", Apps = "/Phone/Download/Apps/";
    static readonly CancellationToken None = CancellationToken.None;
    readonly string root = Directory.CreateTempSubdirectory("dalvaro-backup-").FullName;
    readonly InMemoryMtpConnection phone = new();
    readonly MtpBackupSource source;
    /// <summary>2.4 MB: three encrypted chunks.</summary>
    readonly string large = string.Concat(Enumerable.Range(0, 300_000).Select(i => i.ToString("x8")));

    public BackupVaultTests()
    {
        // The source only wraps the phone, so files put after this line are still seen, because
        // scanning happens when a test calls ScanAsync.
        source = new(phone);
        phone.Put(Docs + "report.pdf", large);
        phone.Put(Docs + "people.vcf", "BEGIN:VCARD");
        phone.Put("/Phone/Download/family.ics", "BEGIN:VCALENDAR");
        phone.Put("/Phone/Samsung Notes/idea.sdoc", "idea");
        phone.Put("/Phone/Recordings/Call/mum.m4a", "voice");
        // None of these three is expected in the scan: DCIM is not a backup folder, and
        // Android/data is skipped both at the storage root and nested under Documents.
        phone.Put("/Phone/DCIM/cv.pdf", "not a backup folder");
        phone.Put("/Phone/Android/data/com.app/secret.vcf", "private");
        phone.Put(Docs + "Android/data/com.app/secret.pdf", "private");
        // "apk" is 3 bytes. Good declares its real hash and size. Broken declares size 4, so the
        // scan warns and keeps only its app-info.json. Stale has the right size but a wrong hash,
        // so it passes the scan and fails later at backup.
        Export("Good", Sha("apk"), 3);
        Export("Broken", Sha("apk"), 4);
        Export("Stale", new string('a', 64), 3);
    }

    void Export(string app, string sha, int size)
    {
        phone.Put(Apps + app + "/base.apk", "apk");
        // Because the raw string uses $$, the JSON's single braces stay literal and only {{sha}}
        // and {{size}} are interpolated.
        phone.Put(Apps + app + "/app-info.json", $$"""{"format":"ZALDEREN_APP_1","files":[{"name":"base.apk","sha256":"{{sha}}","size":{{size}}}]}""");
    }

    static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Each backed-up file is sealed to files/&lt;Id&gt;.bin inside the backup folder.
    /// </summary>
    string Sealed(BackupFile file, string backup) => Path.Combine(backup, "files", file.Id + ".bin");
    async Task<(string Folder, BackupManifest Manifest)> Backup()
    {
        var folder = Path.Combine(root, "backup");
        // Scans afresh and backs up everything found, with no progress reporter.
        return (folder, await BackupVault.CreateAsync(source, (await source.ScanAsync(None)).Items, folder, Password, null, None));
    }

    /// <summary>
    /// An IOException during cleanup is swallowed, so a file still in use does not fail a test that
    /// has already passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(root, recursive: true); } catch (IOException) { } }

    /// <summary>
    /// Reports run synchronously on the caller, so every observation is in the list by the time
    /// CreateAsync returns.
    /// </summary>
    sealed class Inline<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

    [Fact]
    public async Task Scan_finds_each_category_in_the_allowed_folders_and_skips_app_data_and_an_incomplete_app_export()
    {
        var inventory = await source.ScanAsync(None);

        // The ten expected items are sorted by ordinal comparison of their source path.
        Assert.Equal(new (string, BackupCategory)[]
        {
            (Docs + "people.vcf", BackupCategory.Contacts),
            (Docs + "report.pdf", BackupCategory.Documents),
            ("/Phone/Download/Apps/Broken/app-info.json", BackupCategory.Apps),
            ("/Phone/Download/Apps/Good/app-info.json", BackupCategory.Apps),
            ("/Phone/Download/Apps/Good/base.apk", BackupCategory.Apps),
            ("/Phone/Download/Apps/Stale/app-info.json", BackupCategory.Apps),
            ("/Phone/Download/Apps/Stale/base.apk", BackupCategory.Apps),
            ("/Phone/Download/family.ics", BackupCategory.Calendars),
            ("/Phone/Recordings/Call/mum.m4a", BackupCategory.Recordings),
            ("/Phone/Samsung Notes/idea.sdoc", BackupCategory.Notes),
        }, inventory.Items.Select(i => (i.Source, i.Category)).OrderBy(i => i.Source, StringComparer.Ordinal));
        Assert.Equal(Sha("apk"), inventory.Items.Single(i => i.Source == Apps + "Good/base.apk").ExpectedSha256);
        Assert.Contains("An app export is incomplete or invalid: " + Apps + "Broken", inventory.Warnings);
        // The source keeps the warnings of its last scan.
        Assert.Equal(inventory.Warnings, source.Warnings);
    }

    [Fact]
    public async Task Create_open_verify_and_restore_to_pc_give_back_the_same_bytes_and_record_what_could_not_be_backed_up()
    {
        var inventory = await source.ScanAsync(None);
        // Editing after the scan makes this file differ from what was scanned, so CreateAsync
        // records a "changed" issue instead of copying it.
        phone.Put("/Phone/Download/family.ics", "BEGIN:VCALENDAR, edited");
        var backup = Path.Combine(root, "backup");
        var seen = new List<BackupObservation>();

        var manifest = await BackupVault.CreateAsync(source, inventory.Items, backup, Password, new Inline<BackupObservation>(seen.Add), None);

        Assert.Equal("Completed with issues", manifest.Status);
        // Eight files is the ten scanned items minus family.ics (changed) and Stale/base.apk
        // (checksum mismatch).
        Assert.Equal(8, manifest.Files.Count);
        Assert.Equal(Sha(large), manifest.Files.Single(f => f.RelativePath == "Documents/Phone/Documents/report.pdf").Sha256);
        Assert.Contains(manifest.Issues, i => i.Path == "/Phone/Download/family.ics" && i.Detail.Contains("changed"));
        Assert.Contains(manifest.Issues, i => i.Path == Apps + "Stale/base.apk" && i.Detail.Contains("checksum"));
        Assert.Contains(manifest.Issues, i => i.Path == "Scan coverage");
        Assert.Contains(seen, o => o.Bytes == large.Length && o.TotalBytes == large.Length);
        // The last observation counts all ten items, including the two that were not copied.
        Assert.Equal((10, 10), (seen[^1].Completed, seen[^1].Total));
        // No file in the backup folder contains the contacts text in the clear.
        Assert.All(Directory.GetFiles(backup, "*", SearchOption.AllDirectories), f => Assert.DoesNotContain("VCARD", File.ReadAllText(f)));

        var opened = await BackupVault.OpenAsync(backup, Password, None);
        Assert.Equal((manifest.Id, manifest.Device, manifest.Status), (opened.Id, opened.Device, opened.Status));
        Assert.Equal(manifest.Files, opened.Files);
        Assert.Equal(manifest.Issues, opened.Issues);
        Assert.Empty(await BackupVault.VerifyAsync(backup, Password, null, None));

        var restored = Path.Combine(root, "restored");
        await BackupVault.RestoreAsync(backup, Password, opened.Files, restored, null, None);
        // A restored path is the category folder followed by the phone path without its leading
        // slash.
        Assert.Equal(opened.Files.Count, Directory.GetFiles(restored, "*", SearchOption.AllDirectories).Length);
        Assert.All(opened.Files, f => Assert.Equal(f.Sha256, Sha(File.ReadAllText(Path.Combine(restored, f.RelativePath)))));
        Assert.Equal(large, File.ReadAllText(Path.Combine(restored, "Documents", "Phone", "Documents", "report.pdf")));
        Assert.Equal("BEGIN:VCARD", File.ReadAllText(Path.Combine(restored, "Contacts", "Phone", "Documents", "people.vcf")));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_a_changed_shortened_or_missing_encrypted_file_fails_verify_and_restore()
    {
        var (backup, manifest) = await Backup();
        var restored = Path.Combine(root, "restored");
        foreach (var call in new Func<Task>[] {
                     () => BackupVault.OpenAsync(backup, "wrong", None),
                     () => BackupVault.VerifyAsync(backup, "wrong", null, None),
                     () => BackupVault.RestoreAsync(backup, "wrong", manifest.Files, restored, null, None) })
            Assert.Contains("password is wrong", (await Assert.ThrowsAsync<InvalidDataException>(call)).Message);

        BackupFile Named(string relative) => manifest.Files.Single(f => f.RelativePath == relative);
        var report = Named("Documents/Phone/Documents/report.pdf");
        var contacts = Named("Contacts/Phone/Documents/people.vcf");
        var notes = Named("Notes/Phone/Samsung Notes/idea.sdoc");
        // The test takes a sealed chunk as 12 + 16 + 1,048,576 = 1,048,604 bytes. The
        // 2,400,000-byte report needs three chunks, so cutting the file to 2 × chunk = 2,097,208
        // bytes drops the last one.
        var chunk = 12 + 16 + 1024 * 1024;
        using (var stream = new FileStream(Sealed(report, backup), FileMode.Open)) stream.SetLength(2 * chunk);
        var bytes = File.ReadAllBytes(Sealed(contacts, backup));
        // Flips the lowest bit of the last byte of the contacts file.
        bytes[^1] ^= 1;
        File.WriteAllBytes(Sealed(contacts, backup), bytes);
        File.Delete(Sealed(notes, backup));

        var issues = await BackupVault.VerifyAsync(backup, Password, null, None);
        // Verify names each of the three damaged files by relative path; the order does not
        // matter.
        Assert.Equal(new[] { contacts.RelativePath, report.RelativePath, notes.RelativePath }.Order(), issues.Select(i => i.Path).Order());

        // Restoring only the altered contacts file throws and leaves no file behind in the target.
        await Assert.ThrowsAsync<InvalidDataException>(() => BackupVault.RestoreAsync(backup, Password, [contacts], restored, null, None));
        Assert.Empty(Directory.GetFiles(restored, "*", SearchOption.AllDirectories));

        bytes = File.ReadAllBytes(Path.Combine(backup, "manifest.bin"));
        // Changing a single byte of manifest.bin makes OpenAsync fail even with the right
        // password.
        bytes[40] ^= 1;
        File.WriteAllBytes(Path.Combine(backup, "manifest.bin"), bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => BackupVault.OpenAsync(backup, Password, None));
    }

    [Fact]
    public async Task Restore_to_phone_uploads_the_pc_copies_and_verifies_them_by_reading_back()
    {
        var (backup, manifest) = await Backup();
        var local = Path.Combine(root, "pc");
        // The phone restore uploads from these PC copies, so they must exist first.
        await BackupVault.RestoreAsync(backup, Password, manifest.Files, local, null, None);

        var remote = await MtpBackupSource.RestoreToPhoneAsync(phone, phone, local, manifest.Files, null, None);

        Assert.StartsWith("/Phone/Documents/DalvaRo/Restored/", remote);
        foreach (var file in manifest.Files)
        {
            await using var stream = await phone.OpenReadAsync(remote + "/" + file.RelativePath, None);
            // Each uploaded file, read back from the phone, hashes to its manifest checksum.
            Assert.Equal(file.Sha256, await BackupVault.HashAsync(stream, file.Size, None));
        }
        // The restore folder lies under Documents but adds nothing to a new scan.
        Assert.Equal(10, (await source.ScanAsync(None)).Items.Count);

        // One appended byte makes the local copy disagree with its manifest hash, so the upload is
        // refused before transfer.
        File.AppendAllText(Path.Combine(local, "Contacts", "Phone", "Documents", "people.vcf"), "!");
        var error = await Assert.ThrowsAsync<IOException>(() => MtpBackupSource.RestoreToPhoneAsync(phone, phone, local, manifest.Files, null, None));
        Assert.Contains("changed before transfer", error.Message);
    }
}
