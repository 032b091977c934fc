/*
 * Stores one PhoneAwakeRecord per phone serial in a single JSON dictionary file. Every load, save
 * and clear takes the same one-slot semaphore, so reads and read-modify-write cycles on this
 * instance never interleave. A save or clear rewrites the whole dictionary through a temporary
 * file.
 */
using DalvaRo.Core;
using System.IO;
using System.Text.Json;

namespace DalvaRo.Desktop;

public sealed class JsonAwakeJournal : IPhoneAwakeJournal
{
    readonly string path = Path.Combine(AppSettings.DataDirectory, "awake-recovery.json");
    readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// A missing file, or JSON that deserializes to null, yields an empty dictionary.
    /// </summary>
    async Task<Dictionary<string, PhoneAwakeRecord>> Read(CancellationToken ct) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, PhoneAwakeRecord>>
            (await File.ReadAllTextAsync(path, ct)) ?? []
            : [];
    public async Task<PhoneAwakeRecord?> LoadAsync(string serial, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return (await Read(ct)).GetValueOrDefault(serial); } finally { gate.Release(); }
    }
    public Task SaveAsync(PhoneAwakeRecord record, CancellationToken ct) =>
        Change(record.Serial, record, ct);
    public Task ClearAsync(string serial, CancellationToken ct) => Change(serial, null, ct);
    /// <summary>
    /// A null record deletes the serial's entry and a non-null record adds or replaces it.
    /// </summary>
    async Task Change(string serial, PhoneAwakeRecord? record, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var items = await Read(ct);
            if (record == null) items.Remove(serial); else items[serial] = record;
            Directory.CreateDirectory(AppSettings.DataDirectory);
            // Writing to a sibling ".new" file and then moving it over the target keeps the
            // previous journal intact if serialization or writing fails.
            var temporary = path + ".new";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(items), ct);
            File.Move(temporary, path, true);
        }
        finally { gate.Release(); }
    }
}
