using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IDnsService
{
    IReadOnlyList<DnsPresetItem> GetPresets();
    Task<IReadOnlyList<DnsAdapterStatus>> GetCurrentDnsAsync(CancellationToken ct = default);
    Task<(bool Ok, string Output)> ApplyPresetAsync(string presetId, CancellationToken ct = default);
    Task<(bool Ok, string Output)> ApplyCustomDnsAsync(string primaryIp, string secondaryIp, CancellationToken ct = default);
    Task<(bool Ok, string Output)> ResetDnsAsync(CancellationToken ct = default);
    Task<(bool Ok, string Output)> FlushDnsCacheAsync(CancellationToken ct = default);
    Task<IReadOnlyList<DnsPingResult>> PingPresetsAsync(CancellationToken ct = default);
    Task<(bool Ok, string Output)> TestLookupAsync(string hostname, CancellationToken ct = default);
}
