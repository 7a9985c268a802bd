/*
 * Runs a PowerShell script by writing it to a uniquely named temporary .ps1 file and starting
 * powershell.exe on that file, either in a visible window or hidden with its output redirected. In
 * hidden mode, stdout and stderr lines are collected into separate buffers as they arrive and also
 * forwarded to an optional progress sink. The caller gets back a success flag and the most useful
 * message available. Failures and cancellation are returned as a false result rather than thrown.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace MIROTIA.Services.Common;

public static partial class PowerShellRunner
{
    // Executes a PowerShell script (written to a temp .ps1), streaming
    // each stdout/stderr line to lineProgress. Returns success flag and collected output.
    public static async Task<(bool Success, string Output)> RunAsync(
        string script,
        IProgress<string>? lineProgress = null,
        bool openVisibleWindow = false,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            return (false, "No PowerShell script was provided.");
        }

        var tempFile = Path.Combine(Path.GetTempPath(), $"mirotia-{Guid.NewGuid():N}.ps1");
        try
        {
            // Passing true writes a UTF-8 byte order mark, so powershell.exe reads any non-ASCII
            // text in the script as UTF-8.
            await File.WriteAllTextAsync(tempFile, script, new UTF8Encoding(true), ct);

            if (openVisibleWindow)
            {
                // The method returns as soon as the window opens, so success only means a process
                // started. The finally block skips deleting the temp file in this mode, because
                // the script may still be running from it.
                using var shown = Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -NoLogo -ExecutionPolicy Bypass -File \"{tempFile}\"")
                { UseShellExecute = true });
                return (shown is not null, shown is not null ? "PowerShell opened a visible window." : "Could not open PowerShell.");
            }

            var startInfo = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NoLogo -ExecutionPolicy Bypass -File \"{tempFile}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = new Process { StartInfo = startInfo };
            var output = new StringBuilder();
            var error = new StringBuilder();

            // A null Data value marks the end of the stream and is skipped. Non-null lines are
            // both stored and reported.
            process.OutputDataReceived += (_, args) =>
            {
                if (args.Data is null) { return; }
                output.AppendLine(args.Data);
                lineProgress?.Report(args.Data);
            };
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data is null) { return; }
                error.AppendLine(args.Data);
                lineProgress?.Report("ERR: " + args.Data);
            };

            if (!process.Start()) { return (false, "Could not start PowerShell."); }
            // Asynchronous reading can only begin after Start, and it must begin before the wait
            // so the redirected pipes keep draining.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Cancellation kills the process and its children and waits for them to end before
            // the script file is deleted; the resulting exception is reported as canceled.
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { process.Kill(true); process.WaitForExit(); throw; }

            // Trim strips the trailing newline that AppendLine adds after the last line.
            var outputText = output.ToString().Trim();
            var errorText = error.ToString().Trim();

            if (process.ExitCode == 0)
            {
                return (true, string.IsNullOrEmpty(outputText) ? "PowerShell command completed." : outputText);
            }

            // On a non-zero exit, stderr text is preferred over stdout. For example, exit code 1
            // with no output at all yields "PowerShell exited with code 1."
            var message = string.IsNullOrEmpty(errorText) ? outputText : errorText;
            return (false, string.IsNullOrEmpty(message) ? $"PowerShell exited with code {process.ExitCode}." : message);
        }
        catch (OperationCanceledException)
        {
            return (false, "PowerShell command was canceled.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            // Deletion failures are swallowed so they cannot replace the result already being
            // returned.
            if (!openVisibleWindow)
            {
                try { if (File.Exists(tempFile)) { File.Delete(tempFile); } } catch { /* ignore */ }
            }
        }
    }

    // Allows only safe package ids (letters, digits, dot, dash, underscore, plus).
    public static bool IsSafePackageId(string id)
    {
        // Both ends are anchored and + requires at least one character, so "a.b-1" matches while
        // "", "a b" and "a;b" do not.
        return SafeIdRegex().IsMatch(id);
    }

    [GeneratedRegex(@"^[a-zA-Z0-9._+\-]+$")]
    private static partial Regex SafeIdRegex();
}
