namespace MIROTIA.Core.Models;

public sealed class CatalogAppItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ChocolateyId { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}

public sealed class InstalledAppEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string InstallDate { get; set; } = string.Empty;
    public string UninstallString { get; set; } = string.Empty;
    public string QuietUninstallString { get; set; } = string.Empty;
    public bool IsStoreApp { get; set; }
    public string PackageFullName { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}

public sealed class DnsPresetItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ServersDisplay { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Primary { get; set; } = string.Empty;
    public string Secondary { get; set; } = string.Empty;
}

public sealed class DnsAdapterStatus
{
    public string AdapterName { get; set; } = string.Empty;
    public string Servers { get; set; } = string.Empty;
}

public sealed class DnsPingResult
{
    public string ProviderName { get; set; } = string.Empty;
    public string ServerIp { get; set; } = string.Empty;
    public long? LatencyMs { get; set; }
}
