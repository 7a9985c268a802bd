using MIROTIA.Services.Network;

namespace MIROTIA.Tests;

public class DnsServiceTests
{
    [Fact]
    public async Task PresetsAreListedAndBadChoicesAreRefusedBeforeAnyScriptRuns()
    {
        var dns = new DnsService();
        // Order matters here, with "auto" last.
        Assert.Equal(["cloudflare", "google", "quad9", "adguard", "cloudflare-security", "cloudflare-family", "opendns", "auto"],
            dns.GetPresets().Select(p => p.Id));

        // These exact messages only come from the service's own checks, never from a script run.
        Assert.Equal((false, "Geçersiz DNS ön ayarı"), await dns.ApplyPresetAsync("no-such-preset"));
        // An octet of 256 and a three-part address are both refused as the primary server.
        Assert.Equal((false, "Geçersiz DNS sunucusu (birincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 1.1.1.1"),
            await dns.ApplyCustomDnsAsync("1.1.1.256", "8.8.8.8"));
        Assert.Equal((false, "Geçersiz DNS sunucusu (birincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 1.1.1.1"),
            await dns.ApplyCustomDnsAsync("8.8.8", "8.8.8.8"));
        // A bare number and an IPv6 address are refused as the secondary; only IPv4 passes.
        Assert.Equal((false, "Geçersiz DNS sunucusu (ikincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 8.8.8.8"),
            await dns.ApplyCustomDnsAsync("1.1.1.1", "1"));
        Assert.Equal((false, "Geçersiz DNS sunucusu (ikincil). Aralarında boşluk olmayan IPv4 olmalı, örn. 8.8.8.8"),
            await dns.ApplyCustomDnsAsync("1.1.1.1", "2001:db8::1"));
    }
}
