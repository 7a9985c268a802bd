namespace MIROTIA.Core.Models;

public enum LicenseMode
{
    TrialActive,
    TrialExpired,
    LicensedPro,
    LicenseExpired,
    Revoked,
    /// <summary>
    /// Separate from the expiry states so a system clock set backwards is reported on its own
    /// instead of extending the trial.
    /// </summary>
    ClockTampered,
    Invalid
}

public static class MirotiaLicenseConstants
{
    /// <summary>
    /// Trial length in days, counted from when the trial starts.
    /// </summary>
    public const int TrialDays = 30;
    public const string DefaultLicenseServerUrl = "https://license-server.example";
    /// <summary>
    /// Offline tokens read MIROTIA.PAYLOAD.SIGNATURE.
    /// </summary>
    public const string TokenPrefix = "MIROTIA.";
    /// <summary>
    /// A signed payload carrying this hardware ID is valid on any PC.
    /// </summary>
    public const string LegacyWildcardHwid = "*";
    /// <summary>
    /// Public key the app uses to check responses signed by the license server.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7dseVTW1gmS0RAR/2aWHMTr95q0S\n" +
        "YAftvXeF8wuf+j5aYClXXxeegU/r3221+ibGnramGVTNm5crczXQgrtSgw==\n" +
        "-----END PUBLIC KEY-----";
}
