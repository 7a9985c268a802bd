namespace MIROTIA.Core.Models;

public sealed class LicenseStatus
{
    public LicenseMode Mode { get; set; }
    public string HardwareId { get; set; } = string.Empty;
    public string Plan { get; set; } = "TRIAL";
    public string MaskedSerial { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public int DaysRemaining { get; set; }
    public bool IsLifetime { get; set; }
    public bool VerifiedOnline { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Only a running trial or an active licence unlocks the features.
    /// </summary>
    public bool IsFeatureAccessAllowed => Mode is LicenseMode.TrialActive or LicenseMode.LicensedPro;
}

public sealed class LicenseActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public LicenseStatus Status { get; set; } = new();
}

/// <summary>
/// Fields are nullable because a missing field signs as its canonical default.
/// </summary>
public sealed class SignedLicensePayload
{
    public string? Kind { get; set; }
    public string? Hwid { get; set; }
    public string? Serial { get; set; }
    public string? Plan { get; set; }
    public string? IssuedUtc { get; set; }
    public string? ExpiresUtc { get; set; }
}

public sealed class SignedCertificate
{
    public SignedLicensePayload Payload { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
}
