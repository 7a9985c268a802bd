/*
 * Declares the licensing contract: a current status, a hardware identifier, and async calls to
 * verify, activate or refresh a license, each accepting an optional server URL.
 */
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface ILicenseService
{
    LicenseStatus CurrentStatus { get; }
    string GetHardwareId();
    Task<LicenseStatus> InitializeAndVerifyAsync(string? licenseServerUrl = null, CancellationToken ct = default);
    /// <summary>
    /// One string carries either a serial or a token.
    /// </summary>
    Task<LicenseActivationResult> ActivateAsync(string serialOrToken, string? licenseServerUrl = null, CancellationToken ct = default);
    Task<LicenseStatus> RefreshStatusAsync(string? licenseServerUrl = null, CancellationToken ct = default);
    void DeactivateLocal();
}
