/*
 * Turns on the phone's global stay_on_while_plugged_in setting for one adb device and later puts
 * the earlier value back. AcquireAsync first replays any leftover journal record, then reads the
 * current value. It saves both the original and the applied value to the journal before writing,
 * and checks the result. The returned lease restores the setting when called. Every shell call
 * goes through Command, which turns a nonzero exit into an IOException.
 */
using System.Globalization;

namespace DalvaRo.Core;

public sealed class PhoneAwakeManager
{
    private ICommandRunner runner;
    private IPhoneAwakeJournal journal;

    public PhoneAwakeManager(ICommandRunner runner, IPhoneAwakeJournal journal)
    {
        this.runner = runner;
        this.journal = journal;
    }

    public async Task<PhoneAwakeLease> AcquireAsync(string adb, string serial, CancellationToken ct)
    {
        // The serial goes straight into the adb -s argument, so only ASCII letters, digits, '-',
        // '.' and '_' are accepted.
        if (string.IsNullOrWhiteSpace(serial) || serial.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_'))
        {
            throw new InvalidOperationException("A physical USB device identity is required for keep-awake control.");
        }

        // Settles a record left by an earlier lease first, so the value read next is the phone's
        // own setting, not one this class applied.
        await RestoreAsync(adb, serial, ct);
        int? original = await ReadAsync(adb, serial, ct);
        // ORs in 2 and keeps the other bits, with an absent setting treated as 0. For example, 1
        // becomes 3 and null becomes 2. If the bit is already set, Original equals Applied and
        // restoring only clears the journal.
        int applied = (original ?? 0) | 2;
        PhoneAwakeRecord record = new PhoneAwakeRecord(serial, original, applied);
        // The journal is written before the phone is changed, so a crash after the write still
        // leaves a record for RestoreAsync.
        await journal.SaveAsync(record, ct);
        try
        {
            await WriteAsync(adb, serial, record.Applied, ct);
            await Command(adb, serial, ["input", "keyevent", "KEYCODE_WAKEUP"], ct);
            if (await ReadAsync(adb, serial, ct) != record.Applied)
            {
                throw new IOException("The phone did not enable keep-awake protection.");
            }

            if ((await Command(adb, serial, ["dumpsys", "power"], ct)).Output.Contains("mStayOn=false", StringComparison.Ordinal))
            {
                throw new IOException("The phone's power policy is overriding Stay awake. Automatic protection is unavailable.");
            }
        }
        catch
        {
            // Cleanup uses CancellationToken.None so a cancelled ct cannot skip it. IO and timeout
            // failures here are swallowed so the original exception is rethrown, and the journal
            // record stays for a later retry.
            try { await RestoreAsync(adb, serial, CancellationToken.None); } catch (Exception ex) when (ex is IOException || ex is TimeoutException) { }
            throw;
        }

        return new PhoneAwakeLease("Keep awake: automatic USB screen protection is active", async () =>
        {
            try
            {
                await RestoreAsync(adb, serial, CancellationToken.None);
                return "Automatic keep-awake released; previous phone setting restored.";
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                // The journal is not cleared here, so the next RestoreAsync or AcquireAsync for
                // this serial retries.
                return "Keep-awake restoration pending. Reconnect this phone; the saved setting will be restored. " + ex.Message;
            }
        });
    }

    public async Task RestoreAsync(string adb, string serial, CancellationToken ct)
    {
        PhoneAwakeRecord? record = await journal.LoadAsync(serial, ct);
        if (record is null)
        {
            return;
        }

        // The 0 to 15 range matches what ReadAsync accepts.
        if (record.Serial != serial || record.Applied < 0 || record.Applied > 15 || (record.Original is { } original && (original < 0 || original > 15)))
        {
            throw new IOException("Invalid keep-awake recovery record. No phone setting was changed.");
        }

        if (record.Original == record.Applied)
        {
            await journal.ClearAsync(serial, ct);
            return;
        }

        // The old value is written back only while the phone still shows the applied value. A
        // value changed since then is kept, and the record is dropped.
        if (await ReadAsync(adb, serial, ct) == record.Applied)
        {
            await WriteAsync(adb, serial, record.Original, ct);
            if (await ReadAsync(adb, serial, ct) != record.Original)
            {
                throw new IOException("The phone did not confirm restoration of its previous screen setting.");
            }
        }

        await journal.ClearAsync(serial, ct);
    }

    private async Task<int?> ReadAsync(string adb, string serial, CancellationToken ct)
    {
        string output = (await Command(adb, serial, ["settings", "get", "global", "stay_on_while_plugged_in"], ct)).Output.Trim();
        // A literal "null" means the setting is absent, and WriteAsync then deletes it instead of
        // writing a number.
        if (output == "null")
        {
            return null;
        }

        // NumberStyles.None rejects signs, so only plain digits from 0 to 15 pass.
        if (int.TryParse(output, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value >= 0 && value <= 15)
        {
            return value;
        }

        throw new IOException("The phone's existing Stay awake setting could not be read. No replacement value was assumed.");
    }

    private Task<CommandResult> WriteAsync(string adb, string serial, int? value, CancellationToken ct)
    {
        return value is { } number
            ? Command(adb, serial, ["settings", "put", "global", "stay_on_while_plugged_in", number.ToString(CultureInfo.InvariantCulture)], ct)
            : Command(adb, serial, ["settings", "delete", "global", "stay_on_while_plugged_in"], ct);
    }

    private async Task<CommandResult> Command(string adb, string serial, IReadOnlyList<string> command, CancellationToken ct)
    {
        // Each call runs as "adb -s serial shell ..." with a six-second limit.
        CommandResult result = await runner.RunAsync(adb, new[] { "-s", serial, "shell" }.Concat(command).ToList(), TimeSpan.FromSeconds(6), ct);
        if (result.ExitCode != 0)
        {
            throw new IOException("Phone keep-awake control failed: " + result.Error.Trim());
        }

        return result;
    }
}
