using System.Diagnostics;

namespace Conductor.S2.Flash;

/// <summary>How an external tool ended: its exit code and every line it printed.</summary>
public sealed record ProcessResult(int ExitCode, IReadOnlyList<string> Output);

/// <summary>Runs an external tool (esptool), so the engine is tested without one.</summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string> onLine,
        TimeSpan timeout, CancellationToken ct);
}

/// <summary>Runs the tool as a process; one that outlives its timeout is killed and ends with exit code -1.</summary>
public sealed class SystemProcessRunner : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string> onLine,
        TimeSpan timeout, CancellationToken ct)
    {
        // stderr is captured as well, so both streams land in one list in the order they arrive.
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var output = new List<string>();
        void Line(object _, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            // The output and error events can fire on different threads, so additions to the list
            // are locked.
            lock (output) output.Add(e.Data);
            onLine(e.Data);
        }

        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += Line;
        process.ErrorDataReceived += Line;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            // A cancellation by the caller is rethrown after the kill. Only the timeout is turned
            // into exit code -1.
            ct.ThrowIfCancellationRequested();
            lock (output) output.Add($"{Path.GetFileName(executable)} did not finish within {timeout.TotalSeconds:N0} s and was stopped.");
            return new ProcessResult(-1, output);
        }
        // The parameterless WaitForExit also waits for the redirected output to drain, so no
        // trailing lines are missing from the result.
        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output);
    }
}
