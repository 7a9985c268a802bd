using System.Diagnostics;
using MIROTIA.Services.Common;

namespace MIROTIA.Tests;

/// <summary>Puts a powershell.exe of its own first on PATH, so it runs with the other environment changers.</summary>
[Collection("Sandbox")]
public class PowerShellRunnerTests
{
    [Fact]
    public async Task CancellingARunningScriptEndsItsProcess()
    {
        using var dir = new TempDir();
        // The shell writes its process id, then waits far longer than the test.
        var shell = dir.File("powershell.exe");
        File.WriteAllText(shell, $"#!/bin/sh\necho $$ > '{dir.File("pid")}'\nexec sleep 60\n");
        File.SetUnixFileMode(shell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir.Path + ":" + path);
        try
        {
            using var cts = new CancellationTokenSource();
            var run = PowerShellRunner.RunAsync("Start-Sleep 60", ct: cts.Token);
            while (!File.Exists(dir.File("pid")) || File.ReadAllText(dir.File("pid")).Length == 0) await Task.Delay(20);
            var pid = int.Parse(File.ReadAllText(dir.File("pid")));
            cts.Cancel();

            Assert.Equal((false, "PowerShell command was canceled."), await run.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
