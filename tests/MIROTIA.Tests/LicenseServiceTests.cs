using System.Security.Cryptography;
using MIROTIA.Core.Models;
using MIROTIA.Services.Licensing;

namespace MIROTIA.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// A fixed hardware id lets the test tokens be bound to this PC.
    /// </summary>
    private const string Hwid = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
    /// <summary>
    /// A fixed clock makes the day counts exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>A closed loopback port: the server calls fail at once and the local rules decide.</summary>
    private const string NoServer = "http://127.0.0.1:9";

    /// <summary>
    /// Each service gets its own storage folder and a test registry subkey, with the hardware id
    /// and clock injected.
    /// </summary>
    private static LicenseService NewService(TempDir dir, string? pem, Func<DateTime>? clock = null) =>
        new(httpClient: null, customStorageDirectory: dir.Path, customRegistrySubKey: @"SOFTWARE\MIROTIA-Test",
            hwidProvider: () => Hwid, utcNowProvider: clock ?? (() => Now), publicKeyPemOverride: pem);

    [Fact]
    public async Task OfflineTokenSignedWithTheKeyActivatesPro()
    {
        using var dir = new TempDir();
        using var tokens = new TestTokens();
        var service = NewService(dir, tokens.PublicKeyPem);

        // Expiry 100 days after Now gives DaysRemaining 100.
        var result = await service.ActivateAsync(tokens.Token(TestTokens.Payload(Hwid, Now.AddDays(100))));

        Assert.True(result.Success, result.Message);
        Assert.Equal(LicenseMode.LicensedPro, service.CurrentStatus.Mode);
        Assert.True(service.CurrentStatus.IsFeatureAccessAllowed);
        Assert.Equal(100, service.CurrentStatus.DaysRemaining);
        // Only the first and last serial blocks stay visible.
        Assert.Equal("ABCDE-****-****-WXYZ", service.CurrentStatus.MaskedSerial);
    }

    [Fact]
    public async Task OfflineTokensThatDoNotFitAreRefusedWithTheirMessages()
    {
        using var dir = new TempDir();
        using var tokens = new TestTokens();
        using var otherKey = new TestTokens();
        var service = NewService(dir, tokens.PublicKeyPem);
        var before = service.CurrentStatus;

        // Each case fails for one reason: another key, another PC, expired a day ago, or only two
        // parts.
        var cases = new[]
        {
            (otherKey.Token(TestTokens.Payload(Hwid, Now.AddDays(10))), "The offline token signature is invalid."),
            (tokens.Token(TestTokens.Payload("1111-2222-3333-4444-5555-6666", Now.AddDays(10))), "This offline token was issued for a different PC."),
            (tokens.Token(TestTokens.Payload(Hwid, Now.AddDays(-1))), "This offline token has expired."),
            ("MIROTIA.only-two-parts", "Invalid offline token format."),
        };
        foreach (var (token, message) in cases)
        {
            var result = await service.ActivateAsync(token);
            Assert.False(result.Success);
            Assert.Equal(message, result.Message);
            // A refused token leaves the very same status object in place.
            Assert.Same(before, service.CurrentStatus);
        }
    }

    [Fact]
    public async Task TrialLastsThirtyDaysAndDeactivationReturnsToItWithoutRestartingIt()
    {
        using var dir = new TempDir();
        using var tokens = new TestTokens();
        var now = Now;
        var service = NewService(dir, tokens.PublicKeyPem, () => now);

        // The trial starts at Now with 30 days.
        var first = await service.InitializeAndVerifyAsync(NoServer);
        Assert.Equal(LicenseMode.TrialActive, first.Mode);
        Assert.Equal(30, first.DaysRemaining);
        Assert.True(first.IsFeatureAccessAllowed);

        // Deactivating on day 10 returns to the trial with its original start, leaving 30 − 10 =
        // 20 days.
        now = Now.AddDays(10);
        Assert.True((await service.ActivateAsync(tokens.Token(TestTokens.Payload(Hwid, Now.AddDays(100))))).Success);
        Assert.Equal(LicenseMode.LicensedPro, (await service.InitializeAndVerifyAsync(NoServer)).Mode);
        service.DeactivateLocal();
        var back = await service.InitializeAndVerifyAsync(NoServer);
        Assert.Equal(LicenseMode.TrialActive, back.Mode);
        Assert.Equal(Now, back.StartedUtc);
        Assert.Equal(20, back.DaysRemaining);

        // On day 31 the trial has expired and features are locked.
        now = Now.AddDays(31);
        var expired = await service.InitializeAndVerifyAsync(NoServer);
        Assert.Equal(LicenseMode.TrialExpired, expired.Mode);
        Assert.False(expired.IsFeatureAccessAllowed);
    }

    [Fact]
    public void SignatureVerifiesInDerAndRawFormOnlyOverTheSignedPayload()
    {
        using var tokens = new TestTokens();
        var payload = TestTokens.Payload(Hwid, Now);

        // Both DER and the default form from Sign verify. Changing a signed field such as Plan
        // breaks the signature.
        Assert.True(LicenseService.VerifyCertificateSignature(payload, tokens.Sign(payload, DSASignatureFormat.Rfc3279DerSequence), tokens.PublicKeyPem));
        var raw = tokens.Sign(payload);
        Assert.True(LicenseService.VerifyCertificateSignature(payload, raw, tokens.PublicKeyPem));

        payload.Plan = "LIFETIME";
        Assert.False(LicenseService.VerifyCertificateSignature(payload, raw, tokens.PublicKeyPem));
    }

    [Fact]
    public async Task VaultIsReadBackByAnotherServiceAndASetBackClockIsCaught()
    {
        using var dir = new TempDir();
        using var server = new StubServer("LicenseServer");
        // A second service reads the trial start from the same folder.
        await NewService(dir, null).InitializeAndVerifyAsync(server.Url);

        var later = await NewService(dir, null, () => Now.AddDays(10)).InitializeAndVerifyAsync(server.Url);
        Assert.Equal(LicenseMode.TrialActive, later.Mode);
        Assert.Equal(Now, later.StartedUtc);
        Assert.Equal(20, later.DaysRemaining);

        // A clock moved back from day 10 to day 5 is caught.
        var setBack = await NewService(dir, null, () => Now.AddDays(5)).InitializeAndVerifyAsync(server.Url);
        Assert.Equal(LicenseMode.ClockTampered, setBack.Mode);
    }

    [Fact]
    public async Task SerialIsRefusedByTheLicenseServerAndTheStatusStays()
    {
        using var dir = new TempDir();
        using var server = new StubServer("LicenseServer");
        var service = NewService(dir, null);
        var before = service.CurrentStatus;

        // A refused serial leaves the status unchanged.
        var result = await service.ActivateAsync("ABCDE-1234-5678-WXYZ", server.Url);

        Assert.False(result.Success);
        Assert.Equal("This license server stand-in issues no licenses.", result.Message);
        Assert.Same(before, service.CurrentStatus);
    }
}
