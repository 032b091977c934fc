/*
 * Runs an external program with a time limit and collects its exit code and its standard output
 * and error as UTF-8 text in a CommandResult. A linked token fires on either caller cancellation
 * or the timeout. On either one, the process tree is killed, and a timeout is reported separately
 * from caller cancellation.
 */
using System.Diagnostics;
using System.Text;

namespace DalvaRo.Core;

public sealed record CommandResult(int ExitCode, string Output, string Error);

public sealed class ProcessCommandRunner : ICommandRunner
{
    public async Task<CommandResult> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        // ArgumentList passes each argument as a separate item, so no manual quoting is needed.
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);

        process.Start();
        // Both streams start draining before the wait, so a full pipe buffer cannot stall the
        // child process before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(deadline.Token);
            return new CommandResult(process.ExitCode, await output, await error);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops child processes. The exception for an
            // already-exited process is ignored.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            // If the caller's token is not cancelled, only the deadline can have fired, so this is
            // reported as a timeout.
            if (!ct.IsCancellationRequested) throw new TimeoutException("The device stopped responding. Reconnect it and try again.");
            throw;
        }
    }
}
