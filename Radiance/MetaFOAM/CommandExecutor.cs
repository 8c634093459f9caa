using System.Diagnostics;
using System.Text;

namespace MetaFOAM;

/// <summary>Exit code and captured output of a finished process.</summary>
public sealed class CommandResult
{
    public CommandResult(int exitCode, string stdOut, string stdErr)
    {
        ExitCode = exitCode; StdOut = stdOut; StdErr = stdErr;
    }

    public int ExitCode { get; }
    public string StdOut { get; }
    public string StdErr { get; }
}

/// <summary>Runs an external command; the engines take one so a run can be redirected.</summary>
public interface ICommandExecutor
{
    /// <summary>
    /// Runs the process to its end and returns its exit code and output. Each output line is also
    /// handed to <paramref name="onOutput"/> as it arrives.
    /// </summary>
    /// <exception cref="TimeoutException">The process ran longer than <paramref name="timeoutMinutes"/>.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled.</exception>
    CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes, CancellationToken ct = default,
        Action<string>? onOutput = null);
}

/// <summary>
/// <see cref="ICommandExecutor"/> that starts a real process; a timeout or cancellation kills its
/// whole process tree.
/// </summary>
public sealed class ProcessCommandExecutor : ICommandExecutor
{
    public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes, CancellationToken ct = default,
        Action<string>? onOutput = null)
    {
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.CreateNoWindow = true;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Receive(e.Data, stdout, onOutput);
        process.ErrorDataReceived += (_, e) => Receive(e.Data, stderr, onOutput);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var limit = TimeSpan.FromMinutes(Math.Max(0, timeoutMinutes));
        var clock = Stopwatch.StartNew();
        while (!process.WaitForExit(100))
        {
            if (ct.IsCancellationRequested)
            {
                Kill(process);
                throw new OperationCanceledException("The command was cancelled.", ct);
            }
            if (clock.Elapsed > limit)
            {
                Kill(process);
                throw new TimeoutException($"The command did not finish within {timeoutMinutes} minute(s) and was stopped.");
            }
        }
        // The parameterless wait also drains the asynchronous output readers.
        process.WaitForExit();
        lock (stdout) lock (stderr)
            return new CommandResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    private static void Receive(string? line, StringBuilder sink, Action<string>? onOutput)
    {
        if (line == null) return;
        lock (sink) sink.AppendLine(line);
        onOutput?.Invoke(line);
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); }
        catch (InvalidOperationException) { }
    }
}
