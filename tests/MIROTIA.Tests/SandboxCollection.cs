namespace MIROTIA.Tests;

/// <summary>Tests that touch temp folders, HOME or XDG_DATA_HOME run one at a time.</summary>
[CollectionDefinition("Sandbox", DisableParallelization = true)]
public sealed class SandboxCollection;
