/*
 * Stands in for adb as an ICommandRunner: every call is logged in Calls, then matched by list
 * patterns to canned output or to changes of the fake state (StayOn, Files). Shell scripts from
 * AdbPhoneStorage are recognised by exact probes or by prefix, and per-file scripts are answered
 * from Files with size, time and hash.
 */
using System.Security.Cryptography;
using System.Text;
using DalvaRo.Core;

namespace DalvaRo.Tests.Fakes;

/// <summary>Answers like adb talking to phones: devices -l, getprop, the Stay awake setting and AdbPhoneStorage's shell scripts.</summary>
public sealed class FakeAdb : ICommandRunner
{
    public const string Exe = "adb";
    public string Devices { get; set; } = "List of devices attached\n";
    public Dictionary<string, string> Props { get; } = [];
    /// <summary>stay_on_while_plugged_in; null when the setting is absent.</summary>
    public string? StayOn { get; set; } = "0";
    public string Power { get; set; } = "mStayOn=true";
    public string Telemetry { get; set; } = "";
    /// <summary>Shared storage files under /storage/emulated/0: bytes and modification time (Unix seconds).</summary>
    public Dictionary<string, (byte[] Data, long Modified)> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Arguments of each call joined by spaces, so tests can check which serials were contacted.
    /// </summary>
    public List<string> Calls { get; } = [];

    public Task<CommandResult> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        Calls.Add(string.Join(' ', arguments));
        // Patterns are tried in order, so the specific shell commands must come before the
        // catch-all single-script shell pattern; anything else exits with 1.
        return Task.FromResult(arguments switch
        {
            ["devices", "-l"] => Ok(Devices),
            ["-s", _, "pull", "-a", var remote, var local] => Pull(remote, local),
            ["-s", var serial, "shell", "getprop"] => Ok(Props[serial]),
            ["-s", _, "shell", "settings", "get", "global", "stay_on_while_plugged_in"] => Ok((StayOn ?? "null") + "\n"),
            ["-s", _, "shell", "settings", "put", "global", "stay_on_while_plugged_in", var value] => Set(value),
            ["-s", _, "shell", "settings", "delete", "global", "stay_on_while_plugged_in"] => Set(null),
            ["-s", _, "shell", "input", ..] => Ok(""),
            ["-s", _, "shell", "dumpsys", "power"] => Ok(Power),
            ["-s", _, "shell", var script] => Shell(script),
            _ => new CommandResult(1, "", "unknown command")
        });
    }

    /// <summary>
    /// Exit code 0 with the given stdout and empty stderr.
    /// </summary>
    static CommandResult Ok(string output) => new(0, output, "");
    CommandResult Set(string? value) { StayOn = value; return Ok(""); }

    CommandResult Pull(string remote, string local)
    {
        // Writes the stored bytes to the local path as if the file had been pulled.
        File.WriteAllBytes(local, Files[remote].Data);
        return Ok("1 file pulled.");
    }

    CommandResult Shell(string script)
    {
        if (script == AdbPhoneStorage.CompatibilityProbe) return Ok("OK\n");
        // The telemetry script is matched by its opening printf, not in full.
        if (script.StartsWith("printf '__ZALDEREN_NAME__", StringComparison.Ordinal)) return Ok(Telemetry);
        if (script == AdbPhoneStorage.SharedRootProbe) return Ok("/storage/emulated/0\n");
        if (script.StartsWith("find ", StringComparison.Ordinal))
            return Ok(string.Concat(Files.Select(f => $"{f.Value.Data.Length}|{f.Value.Modified}\n{f.Key}\0")));
        if (!script.StartsWith("p='", StringComparison.Ordinal)) return new(1, "", "unknown script");
        // Per-file scripts start with p='<path>'; the path is the text between that quote and the
        // first "'; ".
        var path = script[3..script.IndexOf("'; ", StringComparison.Ordinal)];
        // A missing file answers with exit code 21 and a message that the source was kept.
        if (!Files.TryGetValue(path, out var file)) return new(21, "", "File moved, missing, or linked; source retained.");
        // A script containing "rm -- " deletes the file; any other per-file script gets its size,
        // time and SHA-256.
        if (script.Contains("rm -- ", StringComparison.Ordinal)) { Files.Remove(path); return Ok(""); }
        // Second line in "hash  path" form with two spaces, after a "size|time" line.
        return Ok($"{file.Data.Length}|{file.Modified}\n{Convert.ToHexStringLower(SHA256.HashData(file.Data))}  {path}\n");
    }

    /// <summary>
    /// Every file gets the same default time unless one is given, so changing content alone keeps
    /// size and time equal.
    /// </summary>
    public void Put(string path, string text, long modified = 1715941800) => Files[path] = (Encoding.UTF8.GetBytes(text), modified);
}
