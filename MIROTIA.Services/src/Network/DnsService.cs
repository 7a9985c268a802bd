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
        new DnsPresetItem { Id = "cloudflare", Name = DnsTextKeys.N14, ServersDisplay = DnsTextKeys.N15, Description = DnsTextKeys.N16, Primary = DnsTextKeys.N17, Secondary = DnsTextKeys.N18 },
        new DnsPresetItem { Id = "google", Name = DnsTextKeys.N19, ServersDisplay = DnsTextKeys.N20, Description = DnsTextKeys.N21, Primary = DnsTextKeys.N22, Secondary = DnsTextKeys.N23 },
        new DnsPresetItem { Id = "quad9", Name = DnsTextKeys.N24, ServersDisplay = DnsTextKeys.N26, Description = DnsTextKeys.N27, Primary = DnsTextKeys.N28, Secondary = DnsTextKeys.N29 },
        new DnsPresetItem { Id = "adguard", Name = DnsTextKeys.N30, ServersDisplay = DnsTextKeys.N32, Description = DnsTextKeys.N33, Primary = DnsTextKeys.N34, Secondary = DnsTextKeys.N35 },
        new DnsPresetItem { Id = "cloudflare-security", Name = DnsTextKeys.N36, ServersDisplay = DnsTextKeys.N37, Description = DnsTextKeys.N38, Primary = DnsTextKeys.N39, Secondary = DnsTextKeys.N40 },
        new DnsPresetItem { Id = "cloudflare-family", Name = DnsTextKeys.N41, ServersDisplay = DnsTextKeys.N42, Description = DnsTextKeys.N43, Primary = DnsTextKeys.N44, Secondary = DnsTextKeys.N45 },
        new DnsPresetItem { Id = "opendns", Name = DnsTextKeys.N46, ServersDisplay = DnsTextKeys.N47, Description = DnsTextKeys.N48, Primary = DnsTextKeys.N49, Secondary = DnsTextKeys.N50 },
        new DnsPresetItem { Id = "auto", Name = DnsTextKeys.N51, ServersDisplay = DnsTextKeys.N52, Description = DnsTextKeys.N53, Primary = "", Secondary = "" },
    ];

    /// <summary>
    /// The same static list is returned on every call, so callers share one instance.
    /// </summary>
    public IReadOnlyList<DnsPresetItem> GetPresets() => s_presets;

    public async Task<IReadOnlyList<DnsAdapterStatus>> GetCurrentDnsAsync(CancellationToken ct = default)
    {
        // Etkin adaptörlerin IPv4 DNS sunucularını "ad|sunucular" satırları olarak okur.
        const string script =
            DnsTextKeys.N0 +
            DnsTextKeys.N1 +
            DnsTextKeys.N2 +
            DnsTextKeys.N3 +
            DnsTextKeys.N4 +
            DnsTextKeys.N5 +
            DnsTextKeys.N6;

        var (ok, stdout) = await PowerShellRunner.RunAsync(script, ct: ct);
        var result = new List<DnsAdapterStatus>();
        // On script failure the caller gets an empty list, never null.
        if (!ok) return result;

        foreach (var line in stdout.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sep = line.IndexOf('|');
            // A line with no '|' is skipped, and so is one starting with '|', which would give an
            // empty adapter name. Only the first '|' splits the line; any later '|' stays part of
            // Servers.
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
        // Matching is case-insensitive, so "Google" selects the "google" preset. An unknown or
        // null id returns the invalid-preset message.
        var preset = s_presets.FirstOrDefault(p => p.Id.Equals(presetId, StringComparison.OrdinalIgnoreCase));
        if (preset is null) return (false, DnsTextKeys.N54);

        // A preset with an empty Primary does not set any servers. It takes the reset path instead
        // of passing blank addresses on.
        if (string.IsNullOrEmpty(preset.Primary))
        {
            // Birincil sunucusu olmayan ön ayar ("auto") DNS'i sıfırlar.
            return await ResetDnsAsync(ct);
        }

        // Presets always send both servers, primary first, as they are listed in the table.
        var servers = new[] { preset.Primary, preset.Secondary };
        return await ApplyServersAsync(preset.Name, servers, ct);
    }

    public async Task<(bool Ok, string Output)> ApplyCustomDnsAsync(string primaryIp, string secondaryIp, CancellationToken ct = default)
    {
        if (!TryNormalizeIPv4(primaryIp, out var primary))
            return (false, DnsTextKeys.N55);

        // The primary is always first. The secondary is added only when it is non-blank, so a
        // custom setting may have just one server.
        var servers = new List<string> { primary };
        if (!string.IsNullOrWhiteSpace(secondaryIp))
        {
            // A secondary that is present but not valid IPv4 rejects the whole request. It is not
            // silently dropped.
            if (!TryNormalizeIPv4(secondaryIp, out var secondary))
                return (false, DnsTextKeys.N56);
            servers.Add(secondary);
        }

        return await ApplyServersAsync(DnsTextKeys.N57, servers, ct);
    }

    public async Task<(bool Ok, string Output)> ResetDnsAsync(CancellationToken ct = default)
    {
        // Runs under 'Stop' as the apply scripts do, so a refused reset fails the script.
        const string script =
            DnsTextKeys.N63 +
            DnsTextKeys.N11 +
            DnsTextKeys.N12 +
            DnsTextKeys.N13;
        return await PowerShellRunner.RunAsync(script, ct: ct);
    }

    public Task<(bool Ok, string Output)> FlushDnsCacheAsync(CancellationToken ct = default) =>
        PowerShellRunner.RunAsync(DnsTextKeys.N63 + DnsTextKeys.N10, ct: ct);

    public async Task<IReadOnlyList<DnsPingResult>> PingPresetsAsync(CancellationToken ct = default)
    {
        // Sağlayıcıların sunucularına ICMP ping atar; yanıt vermeyenler gecikmesiz döner ve
        // sonuçlar gecikmeye göre sıralanır.
        var presets = new[]
        {
            (provider: DnsTextKeys.N59, server: DnsTextKeys.N17),
            (provider: DnsTextKeys.N25, server: DnsTextKeys.N28),
            (provider: DnsTextKeys.N14, server: DnsTextKeys.N44),
            (provider: DnsTextKeys.N60, server: DnsTextKeys.N29),
            (provider: DnsTextKeys.N46, server: DnsTextKeys.N49),
        };

        var tasks = presets.Select(async tuple =>
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // Each ping waits at most 1200 ms. The CancellationToken is not passed here, so
                // cancelling does not cut the pings short.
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
                // Any exception becomes a null-latency result, so one failing server cannot fault
                // Task.WhenAll and lose the others.
                return new DnsPingResult
                {
                    ProviderName = tuple.provider,
                    ServerIp = tuple.server,
                    LatencyMs = null,
                };
            }
        });

        // All pings run at the same time, so the total wait is about the slowest single ping
        // rather than the sum.
        var results = await Task.WhenAll(tasks);
        // Servers that did not answer have no latency, so they are treated as long.MaxValue and
        // sort last. For example, latencies 30, null and 12 are ordered 12, 30, null.
        return results.OrderBy(static r => r.LatencyMs ?? long.MaxValue).ToList();
    }

    public Task<(bool Ok, string Output)> TestLookupAsync(string hostname, CancellationToken ct = default)
    {
        // Only letters, digits, '.' and '-' survive before the name is placed into the script
        // text. For example, "exa mple.com;x" becomes "example.comx". A null hostname falls back
        // to the default test name.
        var clean = new string((hostname ?? DnsTextKeys.N58).Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
        // If filtering removes every character, the default test name is used again, so the script
        // never gets an empty name.
        if (string.IsNullOrWhiteSpace(clean)) clean = DnsTextKeys.N58;

        var script =
            DnsTextKeys.N61 + clean + DnsTextKeys.N62;
        return PowerShellRunner.RunAsync(script, ct: ct);
    }

    private static Task<(bool Ok, string Output)> ApplyServersAsync(
        string adapterName, IReadOnlyList<string> serverList, CancellationToken ct)
    {
        var serverCsv = string.Join(DnsTextKeys.N7, serverList.Select(static s => DnsTextKeys.N31 + s + DnsTextKeys.N31));
        var script =
            DnsTextKeys.N68 + serverCsv + DnsTextKeys.N69 + adapterName + DnsTextKeys.N70 + string.Join(DnsTextKeys.N8, serverList) + DnsTextKeys.N9;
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
    public const string N0 = "$ErrorActionPreference='SilentlyContinue'; ";
    public const string N1 = "$ad=Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland'} | Select-Object -First 1; ";
    public const string N2 = "if($ad){ $dns=(Get-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -AddressFamily IPv4).ServerAddresses; ";
    public const string N3 = "}; $out=''; ";
    public const string N4 = "$all=Get-NetAdapter | Where-Object { $all -or ($_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland') }; ";
    public const string N5 = "foreach($a in $all){ $dns=(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -AddressFamily IPv4).ServerAddresses; if($dns){ $out+=$a.Name+'|'+($dns -join ',')+\"`n\" } }; ";
    public const string N6 = "Write-Output $out";
    public const string N7 = ",";
    public const string N8 = ", ";
    public const string N9 = "'";
    public const string N10 = "Clear-DnsClientCache";
    public const string N11 = "$ad=Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland'} | Select-Object -First 1; ";
    public const string N12 = "if($ad){ Set-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -ResetServerAddresses; Write-Output 'DHCP_RESET' }";
    public const string N13 = "if(-not $all){ $all=Get-NetAdapter | Select-Object -First 10 }; ";
    public const string N14 = "Cloudflare";
    public const string N15 = "1.1.1.1 / 1.0.0.1";
    public const string N16 = "Hızlı, güvenilir, Türkiye'ye yakın ağ gecikmesi düşük çözücü";
    public const string N17 = "1.1.1.1";
    public const string N18 = "1.0.0.1";
    public const string N19 = "Google";
    public const string N20 = "8.8.8.8 / 8.8.4.4";
    public const string N21 = "Yaygın, dünya geneli yüksek hız, her düğümde nadiren bozulan çözücü";
    public const string N22 = "8.8.8.8";
    public const string N23 = "8.8.4.4";
    public const string N24 = "Quad9";
    public const string N25 = "Quad9 (CDN güvenlik)";
    public const string N26 = "9.9.9.9 / 149.112.112.112";
    public const string N27 = "Kötü amaçlı alan adlarını otomatik blolayar; bilinen siber tehdit karşıtı CDN";
    public const string N28 = "9.9.9.9";
    public const string N29 = "149.112.112.112";
    public const string N30 = "AdGuard";
    public const string N31 = "\"";
    public const string N32 = "94.140.14.14 / 94.140.15.15";
    public const string N33 = "Reklam ve izleyici alan adlarını DNS seviyesinde engeller; internetsiz onarım için düşük gecikm";
    public const string N34 = "94.140.14.14";
    public const string N35 = "94.140.15.15";
    public const string N36 = "OpenDNS Security";
    public const string N37 = "208.67.222.222 / 208.67.220.220";
    public const string N38 = "Bilinmiş kötü amaçlı istem makine alan adları ile phishing siteleri engeller";
    public const string N39 = "208.67.222.222";
    public const string N40 = "208.67.220.220";
    public const string N41 = "Cloudflare Family";
    public const string N42 = "1.1.1.2 / 1.0.0.2";
    public const string N43 = "Cloudflare alan adı ailesi sürümü: uygunsuz içerikten korur, ayrı engelleyici yapılandırmasn";
    public const string N44 = "1.1.1.2";
    public const string N45 = "1.0.0.2";
    public const string N46 = "OpenDNS";
    public const string N47 = "208.67.222.222 / 208.67.220.220";
    public const string N48 = "OpenDNS Ailesi filtreleme: uygunsuz sitelerin yüklenmesini otomatik engeller";
    public const string N49 = "208.67.222.222";
    public const string N50 = "208.67.220.220";
    public const string N51 = "Otomatik (DHCP)";
    public const string N52 = "Router / ISP DNS'i kullan";
    public const string N53 = "ARAKIL DNS'i kaldır; PC, router'ın verdiği DNS'i alır";
    public const string N54 = "Geçersiz DNS ön ayarı";
    public const string N55 = "Geçersiz DNS sunucusu (birincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 1.1.1.1";
    public const string N56 = "Geçersiz DNS sunucusu (ikincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 8.8.8.8";
    public const string N57 = "Özel";
    public const string N58 = "lookup-test.example";
    public const string N59 = "Cloudflare DNS";
    public const string N60 = "Quad9 (güvenlik)";
    public const string N61 = "Resolve-DnsName '";
    public const string N62 = "' -ErrorAction Stop";
    public const string N63 = "$ErrorActionPreference='Stop'; ";
    public const string N68 = "$ErrorActionPreference='Stop'; $ad=Get-NetAdapter | Where-Object {$_.Status -eq 'Up' -and $_.InterfaceDescription -notmatch 'Virtual|Hyper-V|TAP|Tunnel|Borland'} | Select-Object -First 1; Set-DnsClientServerAddress -InterfaceIndex $ad.ifIndex -ServerAddresses ";
    public const string N69 = "; Write-Output 'OK|Name=";
    public const string N70 = "; Named DNS sunucuları uygulandı: ";
}
