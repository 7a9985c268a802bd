using System.Diagnostics;

namespace MIROTIA.Tests;

/// <summary>
/// A server stand-in from stubs/ (built into the test output) run as a child process on a free
/// loopback port; Url is the address it reports once listening. Killed on dispose.
/// </summary>
internal sealed class StubServer : IDisposable
{
    private const string Listening = "Now listening on: ";
    private readonly Process _process;

    public string Url { get; }

    public StubServer(string name, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        foreach (var arg in args.Append("--port").Append("0"))
            start.ArgumentList.Add(arg);

        // The output is read to its end, so the server's logging never blocks on a full pipe.
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) ready.TrySetException(new InvalidOperationException($"{name} stopped before listening."));
            else if (e.Data.Contains(Listening)) ready.TrySetResult(e.Data[(e.Data.IndexOf(Listening) + Listening.Length)..].Trim());
        };
        _process.Start();
        _process.BeginOutputReadLine();
        Url = ready.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
