using System.Runtime.InteropServices;

namespace MIROTIA.Tests;

/// <summary>Tests that change the process environment run one at a time, after all others.</summary>
[CollectionDefinition("Sandbox", DisableParallelization = true)]
public class SandboxCollection;

/// <summary>
/// Points TMPDIR, HOME and XDG_DATA_HOME at the tmp, home and data folders of a folder of the test's
/// own (so the scanned temp folder, LocalApplicationData with its caches, the desktop trash and the
/// user's certificate store are its), and restores them on dispose.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    private static readonly (string Variable, string Folder)[] Variables = [("TMPDIR", "tmp"), ("HOME", "home"), ("XDG_DATA_HOME", "data")];
    private readonly TempDir _dir = new();
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v.Variable, v => Environment.GetEnvironmentVariable(v.Variable));

    public Sandbox()
    {
        foreach (var (variable, folder) in Variables)
            Set(variable, Directory.CreateDirectory(_dir.File(folder)).FullName);
    }

    public string Path => _dir.Path;

    public string File(string name) => _dir.File(name);

    public void Dispose()
    {
        foreach (var (variable, value) in _saved)
            Set(variable, value);
        _dir.Dispose();
    }

    // On Unix, Environment.SetEnvironmentVariable leaves the native environment alone, and the
    // Win32 stand-in reads that one; so both are set.
    private static void Set(string variable, string? value)
    {
        Environment.SetEnvironmentVariable(variable, value);
        _ = value is null ? unsetenv(variable) : setenv(variable, value, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
