/*
 * Manages Windows DNS client settings by building PowerShell scripts from fixed text pieces and
 * running them through PowerShellRunner. Reads turn the script output into per-adapter status
 * records. Applying a preset or custom servers goes through one shared step, and the preset with
 * no primary server is sent to the DHCP reset instead. Latency checks ping several provider
 * addresses at the same time and sort them, and a lookup test runs Resolve-DnsName on a filtered
 * host name. The service holds no state of its own apart from the fixed preset list.
 */
namespace MIROTIA.Services.Network;

using System.Linq;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Services.Common;

/// <summary>
/// DNS ayarları — etkin ağ adaptörünün DNS sunucularını PowerShell ile okur, hazır ön ayar ya da
/// özel IPv4 sunucuları uygular, DHCP'ye sıfırlar ve önbelleği temizler; sağlayıcı sunucularına
/// ICMP ping ile gecikme ölçer ve ad çözümlemesini dener.
/// </summary>
public sealed class DnsService : IDnsService
{
    // Hazır DNS sağlayıcıları; "auto" birincil sunucu taşımaz ve DHCP'ye döner.
    private static readonly IReadOnlyList<DnsPresetItem> s_presets =
    [
        new DnsPresetItem { Id = "cloudflare", Name = DnsTextKeys.CloudflareName, ServersDisplay = DnsTextKeys.CloudflareServers, Description = DnsTextKeys.CloudflareDescription, Primary = DnsTextKeys.CloudflarePrimary, Secondary = DnsTextKeys.CloudflareSecondary },
        new DnsPresetItem { Id = "google", Name = DnsTextKeys.GoogleName, ServersDisplay = DnsTextKeys.GoogleServers, Description = DnsTextKeys.GoogleDescription, Primary = DnsTextKeys.GooglePrimary, Secondary = DnsTextKeys.GoogleSecondary },
        new DnsPresetItem { Id = "quad9", Name = DnsTextKeys.Quad9Name, ServersDisplay = DnsTextKeys.Quad9Servers, Description = DnsTextKeys.Quad9Description, Primary = DnsTextKeys.Quad9Primary, Secondary = DnsTextKeys.Quad9Secondary },
        new DnsPresetItem { Id = "adguard", Name = DnsTextKeys.AdGuardName, ServersDisplay = DnsTextKeys.AdGuardServers, Description = DnsTextKeys.AdGuardDescription, Primary = DnsTextKeys.AdGuardPrimary, Secondary = DnsTextKeys.AdGuardSecondary },
        new DnsPresetItem { Id = "cloudflare-security", Name = DnsTextKeys.OpenDnsSecurityName, ServersDisplay = DnsTextKeys.OpenDnsSecurityServers, Description = DnsTextKeys.OpenDnsSecurityDescription, Primary = DnsTextKeys.OpenDnsSecurityPrimary, Secondary = DnsTextKeys.OpenDnsSecuritySecondary },
        new DnsPresetItem { Id = "cloudflare-family", Name = DnsTextKeys.CloudflareFamilyName, ServersDisplay = DnsTextKeys.CloudflareFamilyServers, Description = DnsTextKeys.CloudflareFamilyDescription, Primary = DnsTextKeys.CloudflareFamilyPrimary, Secondary = DnsTextKeys.CloudflareFamilySecondary },
        new DnsPresetItem { Id = "opendns", Name = DnsTextKeys.OpenDnsName, ServersDisplay = DnsTextKeys.OpenDnsServers, Description = DnsTextKeys.OpenDnsDescription, Primary = DnsTextKeys.OpenDnsPrimary, Secondary = DnsTextKeys.OpenDnsSecondary },
        new DnsPresetItem { Id = "auto", Name = DnsTextKeys.AutoName, ServersDisplay = DnsTextKeys.AutoServers, Description = DnsTextKeys.AutoDescription, Primary = "", Secondary = "" },
    ];

    /// <summary>
    /// Returns the same static list on every call, in the order it is declared.
    /// </summary>
    public IReadOnlyList<DnsPresetItem> GetPresets() => s_presets;

    public async Task<IReadOnlyList<DnsAdapterStatus>> GetCurrentDnsAsync(CancellationToken ct = default)
    {
        // Etkin adaptörlerin IPv4 DNS sunucularını "ad|sunucular" satırları olarak okur.
        const string script =
            DnsTextKeys.IgnoreErrors +
            DnsTextKeys.SelectActiveAdapter +
            DnsTextKeys.ReadActiveAdapterDns +
            DnsTextKeys.EndIfClearOutput +
            DnsTextKeys.SelectActiveAdapters +
            DnsTextKeys.AppendAdapterDnsLines +
            DnsTextKeys.WriteOutput;

        var (ok, stdout) = await PowerShellRunner.RunAsync(script, ct: ct);
        var result = new List<DnsAdapterStatus>();
        if (!ok) return result;

        // TrimEntries also removes a trailing carriage return from Windows line endings, and
        // RemoveEmptyEntries drops the final empty line left by the trailing newline.
        foreach (var line in stdout.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sep = line.IndexOf('|');
            // Lines with no "|" (-1) or with an empty adapter name (0) are skipped rather than
            // rejected.
            if (sep <= 0) continue;
            result.Add(new DnsAdapterStatus
            {
                AdapterName = line[..sep].Trim(),
                Servers = line[(sep + 1)..].Trim(),
            });
        }
        return result;
    }

    public async Task<(bool Ok, string Output)> ApplyPresetAsync(string presetId, CancellationToken ct = default)
    {
        // Ids are matched without regard to case, so "Google" finds "google". An unknown id
        // returns a failure message and runs no script.
        var preset = s_presets.FirstOrDefault(p => p.Id.Equals(presetId, StringComparison.OrdinalIgnoreCase));
        if (preset is null) return (false, DnsTextKeys.InvalidPreset);

        if (string.IsNullOrEmpty(preset.Primary))
        {
            // Birincil sunucusu olmayan ön ayar ("auto") DNS'i sıfırlar.
            return await ResetDnsAsync(ct);
        }

        // Preset servers are passed as they are, without the IPv4 checks used for custom input.
        var servers = new[] { preset.Primary, preset.Secondary };
        return await ApplyServersAsync(preset.Name, servers, ct);
    }

    public async Task<(bool Ok, string Output)> ApplyCustomDnsAsync(string primaryIp, string secondaryIp, CancellationToken ct = default)
    {
        // A missing or badly formed primary address fails the call before any script runs.
        if (!TryNormalizeIPv4(primaryIp, out var primary))
            return (false, DnsTextKeys.InvalidPrimary);

        var servers = new List<string> { primary };
        // The secondary server is optional. A blank value applies only the primary, while a
        // non-blank invalid value rejects the whole request, so no partial setting is applied.
        if (!string.IsNullOrWhiteSpace(secondaryIp))
        {
            if (!TryNormalizeIPv4(secondaryIp, out var secondary))
                return (false, DnsTextKeys.InvalidSecondary);
            servers.Add(secondary);
        }

        return await ApplyServersAsync(DnsTextKeys.CustomName, servers, ct);
    }

    /// <summary>
    /// The script resets only the one adapter chosen by SelectActiveAdapter and writes "DHCP_RESET"
    /// when it does. If no adapter matches, nothing is reset and that marker is not written.
    /// </summary>
    public async Task<(bool Ok, string Output)> ResetDnsAsync(CancellationToken ct = default)
    {
        // Runs under 'Stop' as the apply scripts do, so a refused reset fails the script.
        const string script =
            DnsTextKeys.StopOnErrors +
            DnsTextKeys.SelectActiveAdapter +
            DnsTextKeys.ResetActiveAdapter +
            DnsTextKeys.FallBackToFirstAdapters;
        return await PowerShellRunner.RunAsync(script, ct: ct);
    }

    /// <summary>
    /// Under 'Stop', a failure of Clear-DnsClientCache ends the script instead of being passed
    /// over.
    /// </summary>
    public Task<(bool Ok, string Output)> FlushDnsCacheAsync(CancellationToken ct = default) =>
        PowerShellRunner.RunAsync(DnsTextKeys.StopOnErrors + DnsTextKeys.ClearDnsCache, ct: ct);

    public async Task<IReadOnlyList<DnsPingResult>> PingPresetsAsync(CancellationToken ct = default)
    {
        // Sağlayıcıların sunucularına ICMP ping atar; yanıt vermeyenler gecikmesiz döner ve
        // sonuçlar gecikmeye göre sıralanır.
        var presets = new[]
        {
            (provider: DnsTextKeys.CloudflarePingName, server: DnsTextKeys.CloudflarePrimary),
            (provider: DnsTextKeys.Quad9PingName, server: DnsTextKeys.Quad9Primary),
            (provider: DnsTextKeys.CloudflareName, server: DnsTextKeys.CloudflareFamilyPrimary),
            (provider: DnsTextKeys.Quad9SecurityPingName, server: DnsTextKeys.Quad9Secondary),
            (provider: DnsTextKeys.OpenDnsName, server: DnsTextKeys.OpenDnsPrimary),
        };

        // Each address gets its own Ping instance, so all five requests run at the same time and
        // the total wait is about one timeout rather than five.
        var tasks = presets.Select(async tuple =>
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // The timeout is 1200 ms. A reply with any status other than Success, such as a
                // timeout, gives a null latency.
                var reply = await ping.SendPingAsync(tuple.server, 1200);
                return new DnsPingResult
                {
                    ProviderName = tuple.provider,
                    ServerIp = tuple.server,
                    LatencyMs = reply.Status == System.Net.NetworkInformation.IPStatus.Success
                        ? reply.RoundtripTime
                        : null,
                };
            }
            catch
            {
                // A ping that throws, for example on an address that cannot be used, is reported
                // like an unreachable server instead of failing the whole batch.
                return new DnsPingResult
                {
                    ProviderName = tuple.provider,
                    ServerIp = tuple.server,
                    LatencyMs = null,
                };
            }
        });

        var results = await Task.WhenAll(tasks);
        // Null latencies sort as long.MaxValue, so servers that did not answer go last. For
        // example, 12, null and 5 ms come out as 5, 12, null. OrderBy is stable, so equal values
        // keep the order of the array.
        return results.OrderBy(static r => r.LatencyMs ?? long.MaxValue).ToList();
    }

    public Task<(bool Ok, string Output)> TestLookupAsync(string hostname, CancellationToken ct = default)
    {
        // Only letters, digits, "." and "-" are kept, so a quote or semicolon cannot end the
        // single-quoted PowerShell literal. For example, "a.com'; x" becomes "a.comx". A null host
        // uses the default name.
        var clean = new string((hostname ?? DnsTextKeys.DefaultLookupHost).Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
        // Input made only of removed characters falls back to the default host rather than
        // resolving an empty name.
        if (string.IsNullOrWhiteSpace(clean)) clean = DnsTextKeys.DefaultLookupHost;

        var script =
            DnsTextKeys.ResolveNameStart + clean + DnsTextKeys.ResolveNameEnd;
        return PowerShellRunner.RunAsync(script, ct: ct);
    }

    private static Task<(bool Ok, string Output)> ApplyServersAsync(
        string presetName, IReadOnlyList<string> serverList, CancellationToken ct)
    {
        var serverCsv = string.Join(DnsTextKeys.ServerListSeparator, serverList.Select(static s => DnsTextKeys.DoubleQuote + s + DnsTextKeys.DoubleQuote));
        // The script sets the servers on the first matching adapter and then writes one
        // single-quoted line starting with "OK|Name=" followed by the name and the servers joined
        // with ", ". Under 'Stop', a failed Set-DnsClientServerAddress ends the script before that
        // line is written.
        var script =
            DnsTextKeys.SetActiveAdapterServers + serverCsv + DnsTextKeys.WriteAppliedName + presetName + DnsTextKeys.AppliedServersLabel + string.Join(DnsTextKeys.ServerDisplaySeparator, serverList) + DnsTextKeys.CloseQuote;
        return PowerShellRunner.RunAsync(script, ct: ct);
    }

    // Girdiyi kırpar; yalnızca geçerli IPv4 adresleri kabul eder.
    private static bool TryNormalizeIPv4(string? input, out string normalized)
    {
        normalized = (input ?? string.Empty).Trim();
        // IPv6 addresses are rejected even when they parse, and so is text that is not exactly the
        // dotted address it parses to (such as "8.8.8", "1" or "010.010.010.010").
        return System.Net.IPAddress.TryParse(normalized, out var parsed)
               && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
               && parsed.ToString() == normalized;
    }
}

/// <summary>DnsService'in dizge sabitleri.</summary>
internal static class DnsTextKeys
{
    /// <summary>
    /// Used only when reading, so an adapter without DNS data does not stop the listing.
    /// </summary>
    public const string IgnoreErrors = "$ErrorActionPreference='SilentlyContinue'; ";
    /// <summary>
    /// The adapter must be Up, and its description must not match the regex alternation of the
    /// listed words. Only the first such adapter is taken.
    /// </summary>
    public const string SelectActiveAdapter = "$ad=Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland'} | Select-Object -First 1; ";
    public const string ReadActiveAdapterDns = "if($ad){ $dns=(Get-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -AddressFamily IPv4).ServerAddresses; ";
    public const string EndIfClearOutput = "}; $out=''; ";
    public const string SelectActiveAdapters = "$all=Get-NetAdapter | Where-Object { $all -or ($_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland') }; ";
    /// <summary>
    /// Adapters with no IPv4 DNS servers add no line. Each line ends with a PowerShell backtick
    /// newline, which the C# side splits on.
    /// </summary>
    public const string AppendAdapterDnsLines = "foreach($a in $all){ $dns=(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4).ServerAddresses; if($dns){ $out+=$a.Name+'|'+($dns -join ',')+\"`n\" } }; ";
    public const string WriteOutput = "Write-Output $out";
    public const string ServerListSeparator = ",";
    public const string ServerDisplaySeparator = ", ";
    public const string CloseQuote = "'";
    public const string ClearDnsCache = "Clear-DnsClientCache";
    /// <summary>
    /// The "DHCP_RESET" text is the only output that shows a reset actually happened.
    /// </summary>
    public const string ResetActiveAdapter = "if($ad){ Set-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -ResetServerAddresses; Write-Output 'DHCP_RESET' }";
    public const string FallBackToFirstAdapters = "if(-not $all){ $all=Get-NetAdapter | Select-Object -First 10 }; ";
    public const string CloudflareName = "Cloudflare";
    public const string CloudflareServers = "1.1.1.1 / 1.0.0.1";
    public const string CloudflareDescription = "Hızlı, güvenilir, Türkiye'ye yakın ağ gecikmesi düşük çözücü";
    public const string CloudflarePrimary = "1.1.1.1";
    public const string CloudflareSecondary = "1.0.0.1";
    public const string GoogleName = "Google";
    public const string GoogleServers = "8.8.8.8 / 8.8.4.4";
    public const string GoogleDescription = "Yaygın, dünya geneli yüksek hız, her düğümde nadiren bozulan çözücü";
    public const string GooglePrimary = "8.8.8.8";
    public const string GoogleSecondary = "8.8.4.4";
    public const string Quad9Name = "Quad9";
    public const string Quad9PingName = "Quad9 (CDN güvenlik)";
    public const string Quad9Servers = "9.9.9.9 / 149.112.112.112";
    public const string Quad9Description = "Kötü amaçlı alan adlarını otomatik blolayar; bilinen siber tehdit karşıtı CDN";
    public const string Quad9Primary = "9.9.9.9";
    public const string Quad9Secondary = "149.112.112.112";
    public const string AdGuardName = "AdGuard";
    public const string DoubleQuote = "\"";
    public const string AdGuardServers = "94.140.14.14 / 94.140.15.15";
    public const string AdGuardDescription = "Reklam ve izleyici alan adlarını DNS seviyesinde engeller; internetsiz onarım için düşük gecikm";
    public const string AdGuardPrimary = "94.140.14.14";
    public const string AdGuardSecondary = "94.140.15.15";
    public const string OpenDnsSecurityName = "OpenDNS Security";
    public const string OpenDnsSecurityServers = "208.67.222.222 / 208.67.220.220";
    public const string OpenDnsSecurityDescription = "Bilinmiş kötü amaçlı istem makine alan adları ile phishing siteleri engeller";
    public const string OpenDnsSecurityPrimary = "208.67.222.222";
    public const string OpenDnsSecuritySecondary = "208.67.220.220";
    public const string CloudflareFamilyName = "Cloudflare Family";
    public const string CloudflareFamilyServers = "1.1.1.2 / 1.0.0.2";
    public const string CloudflareFamilyDescription = "Cloudflare alan adı ailesi sürümü: uygunsuz içerikten korur, ayrı engelleyici yapılandırmasn";
    public const string CloudflareFamilyPrimary = "1.1.1.2";
    public const string CloudflareFamilySecondary = "1.0.0.2";
    public const string OpenDnsName = "OpenDNS";
    public const string OpenDnsServers = "208.67.222.222 / 208.67.220.220";
    public const string OpenDnsDescription = "OpenDNS Ailesi filtreleme: uygunsuz sitelerin yüklenmesini otomatik engeller";
    public const string OpenDnsPrimary = "208.67.222.222";
    public const string OpenDnsSecondary = "208.67.220.220";
    public const string AutoName = "Otomatik (DHCP)";
    public const string AutoServers = "Router / ISP DNS'i kullan";
    public const string AutoDescription = "ARAKIL DNS'i kaldır; PC, router'ın verdiği DNS'i alır";
    public const string InvalidPreset = "Geçersiz DNS ön ayarı";
    public const string InvalidPrimary = "Geçersiz DNS sunucusu (birincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 1.1.1.1";
    public const string InvalidSecondary = "Geçersiz DNS sunucusu (ikincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 8.8.8.8";
    public const string CustomName = "Özel";
    public const string DefaultLookupHost = "lookup-test.example";
    public const string CloudflarePingName = "Cloudflare DNS";
    public const string Quad9SecurityPingName = "Quad9 (güvenlik)";
    public const string ResolveNameStart = "Resolve-DnsName '";
    public const string ResolveNameEnd = "' -ErrorAction Stop";
    public const string StopOnErrors = "$ErrorActionPreference='Stop'; ";
    /// <summary>
    /// Carries its own 'Stop' preference and adapter selection, so ApplyServersAsync needs no other
    /// prefix before appending the server list.
    /// </summary>
    public const string SetActiveAdapterServers = "$ErrorActionPreference='Stop'; $ad=Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland'} | Select-Object -First 1; Set-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -ServerAddresses ";
    public const string WriteAppliedName = "; Write-Output 'OK|Name=";
    public const string AppliedServersLabel = "; Named DNS sunucuları uygulandı: ";
}
