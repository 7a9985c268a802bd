/*
 * Works out the license state of this machine from a local vault, signed certificates and an
 * optional license server. The vault is DPAPI-encrypted JSON. It is written both to a file and to
 * a base64 registry value under HKCU. GetOrCreateVault merges the two copies, and SaveVault
 * rewrites both under one shared lock. InitializeAndVerifyAsync checks for clock rollback, then
 * checks a stored online-kind certificate (and re-checks it with the server unless it came from an
 * offline token), then asks the server for a trial, and finally falls back to the local trial
 * window. ActivateAsync either verifies a prefixed offline token locally or posts a serial to the
 * server; both paths store a certificate only after TryEvaluateCertificate accepts it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.Services.Licensing
{
    /// <summary>
    /// Offline-token, online and trial licensing service.
    ///
    /// Characteristics:
    /// - Signed certificates are verified against an embedded ECDSA public key.
    /// - Local tamper-resistant vault: DPAPI-encrypted JSON in LocalApplicationData + mirrored encrypted blob in HKCU.
    /// - Certificates are bound to the hardware ID (IssuedUtc + ExpiresUtc inside the certificate payload).
    /// - Online revocation check when a license server is reachable.
    /// - Clock rollback detection through a persisted high-water mark.
    /// </summary>
    public sealed class LicenseService : ILicenseService
    {
        /// <summary>
        /// Holds the last status worked out. It is replaced by the constructor, by every return of
        /// InitializeAndVerifyAsync, and by a successful ActivateAsync; DeactivateLocal leaves it
        /// unchanged.
        /// </summary>
        public LicenseStatus CurrentStatus { get; private set; } = new();
        /// <summary>
        /// By default the registry subkey is this base plus the value name, and that value name is
        /// also used as the value inside the key.
        /// </summary>
        private const string RegistryBaseSubKey = @"SOFTWARE\MIROTIA";
        private const string RegistryValueName = "LicenseVault";
        /// <summary>
        /// The clock may be behind the high-water mark by up to this much. With a mark of 12:00, a
        /// clock reading 11:50 passes (11:50 + 15 min = 12:05, which is not earlier than 12:00),
        /// while 11:40 is flagged (11:55 &lt; 12:00).
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(15);
        /// <summary>
        /// These options are shared by the vault JSON, the server requests and the canonical signed
        /// string. Changing the naming policy or the escaping changes the bytes a signature covers,
        /// so existing certificates would stop verifying and existing vault property names would no
        /// longer match.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        /// <summary>
        /// The same entropy bytes must be passed to both CryptProtectData and CryptUnprotectData.
        /// If they change, existing vaults fail to decrypt, load as absent, and a fresh trial vault
        /// is created.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("MIROTIA_ECDSA_DPAPI_SALT_V1");

        private readonly HttpClient _httpClient;
        private readonly string _vaultFilePath;
        private readonly string _registrySubKey;
        private readonly Func<string> _hwidProvider;
        /// <summary>
        /// The clock is injectable so that the expiry, trial and rollback logic can be driven from
        /// a supplied time.
        /// </summary>
        private readonly Func<DateTime> _utcNowProvider;
        private readonly string _embeddedPublicKeyPem;
        /// <summary>
        /// Guards the load-merge-save sequence in GetOrCreateVault and every SaveVault call, so
        /// concurrent calls do not interleave writes to the file and registry copies.
        /// </summary>
        private readonly object _vaultLock = new object();

        // --- Vault and server data types ---
        private sealed class VaultState
        {
            /// <summary>
            /// This is the persisted vault record. IntegrityHash is recomputed over the other
            /// fields on every save and checked on every load; the certificate enters that hash
            /// only through its signature string.
            /// </summary>
            public string HardwareId { get; set; } = string.Empty;
            public DateTime TrialStartedUtc { get; set; }
            public DateTime TrialExpiresUtc { get; set; }
            /// <summary>
            /// The latest UTC time this vault has seen, from the local clock or from server time.
            /// The methods here only ever raise it, and clock rollback is judged against it.
            /// </summary>
            public DateTime HighWaterMarkUtc { get; set; }
            public string Serial { get; set; } = string.Empty;
            /// <summary>
            /// When true, the stored certificate came from an offline token, and
            /// InitializeAndVerifyAsync skips the server re-check for it.
            /// </summary>
            public bool IsOfflineToken { get; set; }
            public SignedCertificate? Certificate { get; set; }
            public string IntegrityHash { get; set; } = string.Empty;
        }

        /// <summary>
        /// The response shape read from the validate, verify and trial endpoints, bound with
        /// camelCase names through JsonOptions.
        /// </summary>
        private sealed class ServerLicenseResponse
        {
            public bool Ok { get; set; }
            public string? Status { get; set; }
            public string? Error { get; set; }
            public DateTime? ServerUtc { get; set; }
            public SignedCertificate? Certificate { get; set; }
        }

        /// <summary>
        /// ReachedServer false means the server gave no definitive answer; the caller then keeps
        /// relying on the locally verified certificate.
        /// </summary>
        private sealed class OnlineVerifyOutcome
        {
            public bool ReachedServer { get; set; }
            public bool IsValid { get; set; }
            public bool Revoked { get; set; }
            public string Error { get; set; } = string.Empty;
            public SignedCertificate? UpdatedCertificate { get; set; }
        }

        /// <summary>
        /// The result of the trial request. Blocked is taken from the response status text, and
        /// ServerUtc is used only to raise the high-water mark.
        /// </summary>
        private sealed class OnlineTrialOutcome
        {
            public bool ReachedServer { get; set; }
            public bool Blocked { get; set; }
            public DateTime? ServerUtc { get; set; }
            public SignedCertificate? Certificate { get; set; }
        }

        // --- Constructor ---
        /// <summary>
        /// Creates the service with the default HTTP client, storage location, hardware ID and clock.
        /// </summary>
        public LicenseService()
            : this(
                httpClient: null,
                customStorageDirectory: null,
                customRegistrySubKey: null,
                hwidProvider: null,
                utcNowProvider: null,
                publicKeyPemOverride: null)
        {
        }

        /// <summary>
        /// Constructor with injectable HTTP client, storage location, registry key, hardware ID, clock and public key.
        /// </summary>
        public LicenseService(
            HttpClient? httpClient,
            string? customStorageDirectory = null,
            string? customRegistrySubKey = null,
            Func<string>? hwidProvider = null,
            Func<DateTime>? utcNowProvider = null,
            string? publicKeyPemOverride = null)
        {
            // The default client times out after 5 seconds. A timeout surfaces as
            // TaskCanceledException, which the catch blocks in ActivateAsync and in the server
            // helpers handle.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            string baseDir = string.IsNullOrWhiteSpace(customStorageDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROTIA")
                : customStorageDirectory;

            // This call does nothing if the directory already exists. If the directory cannot be
            // created, the constructor throws.
            Directory.CreateDirectory(baseDir);
            _vaultFilePath = Path.Combine(baseDir, "LicenseVault.dat");
            // A custom subkey replaces the whole path, not just the part after the base key.
            _registrySubKey = customRegistrySubKey ?? $@"{RegistryBaseSubKey}\{RegistryValueName}";
            _hwidProvider = hwidProvider ?? HardwareIdProvider.GetHardwareId;
            _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
            // The static verification methods take their own optional PEM argument; the instance
            // methods always pass this field, so an override applies to every check made through
            // this object.
            _embeddedPublicKeyPem = string.IsNullOrWhiteSpace(publicKeyPemOverride)
                ? MirotiaLicenseConstants.PublicKeyPem
                : publicKeyPemOverride!;

            // The constructor does not touch the vault. This placeholder trial status stays in
            // place until InitializeAndVerifyAsync or ActivateAsync replaces it.
            CurrentStatus = new LicenseStatus
            {
                HardwareId = GetHardwareId(),
                Mode = LicenseMode.TrialActive,
                Plan = "TRIAL"
            };
        }

        /// <summary>
        /// Returns the hardware ID of this machine.
        /// </summary>
        public string GetHardwareId() => _hwidProvider();

        /// <summary>
        /// Parses and verifies an offline token of the form HEADER.PAYLOAD.SIGNATURE.
        /// </summary>
        public static bool TryParseOfflineToken(
            string token,
            string expectedHwid,
            DateTime utcNow,
            out SignedCertificate? certificate,
            out string error,
            string? publicKeyPem = null)
        {
            certificate = null;
            error = string.Empty;

            // RemoveEmptyEntries drops empty segments, so the token needs exactly three non-empty
            // dot-separated parts. The first part must equal the fixed header literal, compared
            // case-insensitively.
            string[] parts = token.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !parts[0].Equals("MIROTIA", StringComparison.OrdinalIgnoreCase))
            {
                error = "Invalid offline token format.";
                return false;
            }

            try
            {
                // The payload segment is base64url-decoded and bound to the payload type. The
                // signature is then checked against the canonical string rebuilt from the parsed
                // fields, not against the raw segment bytes.
                byte[] payloadBytes = DecodeBase64Url(parts[1]);
                var payload = JsonSerializer.Deserialize<SignedLicensePayload>(Encoding.UTF8.GetString(payloadBytes), JsonOptions);
                if (payload == null)
                {
                    error = "The offline token payload is empty.";
                    return false;
                }

                if (!VerifyCertificateSignature(payload, parts[2], publicKeyPem))
                {
                    error = "The offline token signature is invalid.";
                    return false;
                }

                var candidate = new SignedCertificate { Payload = payload, Signature = parts[2] };

                // A payload holding the legacy wildcard hardware ID matches any device; otherwise
                // the IDs are compared case-insensitively.
                if (!VaultHwidMatchesDevice(payload.Hwid, expectedHwid))
                {
                    error = "This offline token was issued for a different PC.";
                    return false;
                }

                // Expiry is enforced only when ExpiresUtc parses. A missing or unparseable expiry
                // passes this check.
                if (DateTime.TryParse(payload.ExpiresUtc, null, DateTimeStyles.AdjustToUniversal, out var expires) && utcNow >= expires)
                {
                    error = "This offline token has expired.";
                    return false;
                }

                certificate = candidate;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as bad base64 padding or malformed JSON, becomes a failed
                // parse whose message is put into the error text.
                error = "Invalid offline token: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Verifies the ECDSA (SHA-256) signature over the canonical payload string.
        /// </summary>
        public static bool VerifyCertificateSignature(SignedLicensePayload payload, string base64UrlSignature, string? publicKeyPem = null)
        {
            // Returns true only when the signature decodes and ECDSA with SHA-256 verifies it over
            // the UTF-8 canonical payload string.
            if (payload == null || string.IsNullOrWhiteSpace(base64UrlSignature))
                return false;

            try
            {
                string canonical = CanonicalPayloadString(payload);
                byte[] data = Encoding.UTF8.GetBytes(canonical);
                byte[] signature = DecodeBase64Url(base64UrlSignature);

                using var ecdsa = ECDsa.Create();
                // Falls back to the embedded constant key when no PEM is given. An unreadable PEM
                // throws and ends up as false.
                ecdsa.ImportFromPem(string.IsNullOrWhiteSpace(publicKeyPem) ? MirotiaLicenseConstants.PublicKeyPem : publicKeyPem);
                // A 64-byte signature is read as fixed-width r||s (for a P-256 key, 32 bytes
                // each). Any other length is read as a DER sequence, so signers may use either
                // encoding.
                var format = signature.Length == 64
                    ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                    : DSASignatureFormat.Rfc3279DerSequence;
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, format);
            }
            catch
            {
                // Every failure, including bad base64, a bad key or an unsupported format, is
                // reported as an invalid signature rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Canonical string that the ECDSA signature covers (stable field order + no whitespace).
        /// </summary>
        public static string CanonicalPayloadString(SignedLicensePayload payload)
        {
            // The anonymous type fixes the property order as kind, hwid, serial, plan, issuedUtc,
            // expiresUtc. Null fields become empty strings, except plan, which defaults to TRIAL.
            // The signer must produce exactly the same compact JSON, for example
            // {"kind":"online","hwid":"X","serial":"",...}, or verification fails.
            var canonical = new
            {
                kind = payload.Kind ?? string.Empty,
                hwid = payload.Hwid ?? string.Empty,
                serial = payload.Serial ?? string.Empty,
                plan = payload.Plan ?? "TRIAL",
                issuedUtc = payload.IssuedUtc ?? string.Empty,
                expiresUtc = payload.ExpiresUtc ?? string.Empty
            };
            return JsonSerializer.Serialize(canonical, JsonOptions);
        }

        /// <summary>
        /// Accepts a certificate only if its signature is valid, its hardware ID matches this
        /// device and it has not expired; it then returns a LicensedPro status. On expiry it fills
        /// a LicenseExpired status but still returns false.
        /// </summary>
        private bool TryEvaluateCertificate(
            SignedCertificate cert,
            string hwid,
            DateTime now,
            out LicenseStatus status,
            out string message)
        {
            message = string.Empty;
            status = new LicenseStatus { HardwareId = hwid };

            if (!VerifyCertificateSignature(cert.Payload, cert.Signature, _embeddedPublicKeyPem))
            {
                message = "The license signature is invalid.";
                return false;
            }

            if (!VaultHwidMatchesDevice(cert.Payload.Hwid, hwid))
            {
                message = "This license was issued for a different PC.";
                return false;
            }

            // An unparseable issue date falls back to now. An unparseable expiry becomes
            // DateTime.MaxValue, which never expires and, because its year is at least 2090, is
            // treated as lifetime below.
            DateTime issued = DateTime.TryParse(cert.Payload.IssuedUtc, null, DateTimeStyles.AdjustToUniversal, out var parsedIssued)
                ? parsedIssued
                : now;
            DateTime expires = DateTime.TryParse(cert.Payload.ExpiresUtc, null, DateTimeStyles.AdjustToUniversal, out var parsedExpires)
                ? parsedExpires
                : DateTime.MaxValue;

            if (now >= expires)
            {
                message = "Your license has expired.";
                status = new LicenseStatus
                {
                    Mode = LicenseMode.LicenseExpired,
                    HardwareId = hwid,
                    Plan = cert.Payload.Plan,
                    MaskedSerial = MaskSerial(cert.Payload.Serial),
                    StartedUtc = issued,
                    ExpiresUtc = expires,
                    DaysRemaining = 0,
                    Message = message
                };
                return false;
            }

            // A plan named LIFETIME, or any expiry in 2090 or later, counts as lifetime and
            // reports 36500 days.
            bool isLifetime = string.Equals(cert.Payload.Plan, "LIFETIME", StringComparison.OrdinalIgnoreCase) || expires.Year >= 2090;
            // Other plans round the remaining time up and never report less than 1 day. Expiring
            // in 2.1 days gives 3; expiring in 0.2 days gives 1.
            int days = isLifetime ? 36500 : Math.Max(1, (int)Math.Ceiling((expires - now).TotalDays));

            status = new LicenseStatus
            {
                Mode = LicenseMode.LicensedPro,
                HardwareId = hwid,
                Plan = string.IsNullOrWhiteSpace(cert.Payload.Plan) ? "ONLINE" : cert.Payload.Plan.ToUpperInvariant(),
                MaskedSerial = MaskSerial(cert.Payload.Serial),
                StartedUtc = issued,
                ExpiresUtc = expires,
                DaysRemaining = days,
                IsLifetime = isLifetime,
                Message = isLifetime ? "Lifetime license active." : $"Licensed. {days} days left."
            };
            return true;
        }

        private static string NormalizeServerUrl(string? url)
        {
            // A null or blank URL defaults to the local port 5000 address, and trailing slashes
            // are removed. Only input made entirely of slashes, such as "/", comes out empty.
            string trimmed = string.IsNullOrWhiteSpace(url) ? "http://localhost:5000" : url.Trim();
            return trimmed.TrimEnd('/');
        }

        private static string BuildClientVersion()
        {
            // Formats the version as Major.Minor.Build. Version.Build is -1 when it is undefined,
            // so it is clamped to 0. Without an entry assembly the version is reported as 1.0.0.
            var asmVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (asmVersion != null)
                return $"{asmVersion.Major}.{asmVersion.Minor}.{Math.Max(0, asmVersion.Build)}";
            return "1.0.0";
        }

        private static byte[] DecodeBase64Url(string input)
        {
            // Base64url uses '-' and '_' and drops padding. A length remainder of 2 gets "==" (a
            // 10-character input becomes 12) and a remainder of 3 gets "=". A remainder of 1 is
            // not valid base64, so FromBase64String throws.
            string normalized = input.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2: normalized += "=="; break;
                case 3: normalized += "="; break;
            }
            return Convert.FromBase64String(normalized);
        }

        /// <summary>
        /// Encrypts with DPAPI in the current-user scope, since the local-machine flag is not set,
        /// so only the same Windows user can decrypt. The input and entropy are copied to unmanaged
        /// memory for the call and freed in finally; the output buffer is allocated by DPAPI and
        /// has to be released with LocalFree.
        /// </summary>
        private static byte[] ProtectWithDpapi(byte[] plaintext)
        {
            var entropyBytes = DpapiEntropy;

            DATA_BLOB inBlob = default;
            DATA_BLOB entropyBlob = default;
            DATA_BLOB outBlob = default;

            try
            {
                inBlob = ToUnmanagedBlob(plaintext);
                entropyBlob = ToUnmanagedBlob(entropyBytes);

                if (!CryptProtectData(
                        ref inBlob,
                        "MIROTIA",
                        ref entropyBlob,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        dwFlags: 1, // CRYPTPROTECT_UI_FORBIDDEN — never show DPAPI UI prompts
                        out outBlob))
                {
                    // The Win32 error code is wrapped in the exception; SaveVaultNoLock catches
                    // it.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                FreeUnmanagedBlob(ref inBlob);
                FreeUnmanagedBlob(ref entropyBlob);
                if (outBlob.pbData != IntPtr.Zero)
                {
                    _ = LocalFree(outBlob.pbData);
                }
            }
        }

        /// <summary>
        /// The entropy must match the bytes used when protecting. Wrong entropy, a different user
        /// or corrupted bytes make the call fail and throw, which TryParseEncryptedVault turns into
        /// a missing vault.
        /// </summary>
        private static byte[] UnprotectWithDpapi(byte[] encrypted)
        {
            var entropyBytes = DpapiEntropy;

            DATA_BLOB inBlob = default;
            DATA_BLOB entropyBlob = default;
            DATA_BLOB outBlob = default;

            try
            {
                inBlob = ToUnmanagedBlob(encrypted);
                entropyBlob = ToUnmanagedBlob(entropyBytes);

                if (!CryptUnprotectData(
                        ref inBlob,
                        IntPtr.Zero,
                        ref entropyBlob,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        dwFlags: 1,
                        out outBlob))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                FreeUnmanagedBlob(ref inBlob);
                FreeUnmanagedBlob(ref entropyBlob);
                if (outBlob.pbData != IntPtr.Zero)
                {
                    _ = LocalFree(outBlob.pbData);
                }
            }
        }

        #region DPAPI Interop
        /// <summary>
        /// Copies managed bytes into HGlobal memory owned by the caller. Each result must later be
        /// passed to FreeUnmanagedBlob.
        /// </summary>
        private static DATA_BLOB ToUnmanagedBlob(byte[] data)
        {
            nint ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            return new DATA_BLOB { cbData = data.Length, pbData = ptr };
        }

        /// <summary>
        /// Clearing the pointer makes a second call harmless. A default blob has a zero pointer, so
        /// the finally blocks are safe even if allocation failed before this blob was filled.
        /// </summary>
        private static void FreeUnmanagedBlob(ref DATA_BLOB blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blob.pbData);
                blob.pbData = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sequential layout of a 32-bit count followed by a pointer matches the native DATA_BLOB,
        /// including padding on 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public nint pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        /// <summary>
        /// The description output pointer is passed as zero, so DPAPI does not allocate a
        /// description string that would also need freeing.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            nint ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        /// <summary>
        /// Releases the output buffer that DPAPI allocates with LocalAlloc.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);
        #endregion
        /// <summary>
        /// Each run goes in order through clock rollback, the stored online certificate, the server
        /// trial and the local trial window; the first step that yields a decision returns. Each
        /// return also sets CurrentStatus.
        /// </summary>
        public async Task<LicenseStatus> InitializeAndVerifyAsync(string? licenseServerUrl = null, CancellationToken ct = default)
        {
            var hwid = GetHardwareId();
            var now = _utcNowProvider();
            string serverUrl = NormalizeServerUrl(licenseServerUrl);

            // Loading the vault also merges and rewrites both stored copies before any checks run.
            var vault = GetOrCreateVault(hwid, now);

            // --- Clock rollback detection ---
            if (now + ClockRollbackTolerance < vault.HighWaterMarkUtc)
            {
                // Rollback is reported without saving and without lowering the mark, so the status
                // stays ClockTampered until the clock is back within tolerance. Dates shown come
                // from the trial fields even when a certificate is stored.
                var rollbackStatus = new LicenseStatus
                {
                    Mode = LicenseMode.ClockTampered,
                    HardwareId = hwid,
                    Plan = vault.Certificate?.Payload.Plan ?? "TRIAL",
                    MaskedSerial = MaskSerial(vault.Serial),
                    StartedUtc = vault.TrialStartedUtc,
                    ExpiresUtc = vault.TrialExpiresUtc,
                    DaysRemaining = 0,
                    Message = "The system clock appears to have been set back. Please correct the date and time."
                };

                CurrentStatus = rollbackStatus;
                return rollbackStatus;
            }

            // Moving the mark forward and saving right away makes later runs measure rollback
            // against this time.
            if (now > vault.HighWaterMarkUtc)
            {
                vault.HighWaterMarkUtc = now;
                SaveVault(vault);
            }

            // --- Verification of a stored signed certificate ---
            if (vault.Certificate != null &&
                string.Equals(vault.Certificate.Payload.Kind, "online", StringComparison.OrdinalIgnoreCase))
            {
                // Only certificates whose payload kind is online are evaluated here. A stored
                // certificate of any other kind is not checked in this step, and the method goes
                // on to the trial steps.
                var strictSigned = TryEvaluateCertificate(
                    vault.Certificate,
                    hwid,
                    now,
                    out var strictStatus,
                    out _);

                // The server re-check runs only for a locally valid certificate that did not come
                // from an offline token and has a stored serial.
                if (strictSigned && !vault.IsOfflineToken && !string.IsNullOrWhiteSpace(serverUrl) &&
                    !string.IsNullOrWhiteSpace(vault.Serial))
                {
                    var verified = await VerifyWithServerAsync(
                        serverUrl,
                        vault.Serial,
                        hwid,
                        ct).ConfigureAwait(false);

                    // If the server could not be reached or answered unexpectedly, this block is
                    // skipped and the locally verified status below is used.
                    if (verified.ReachedServer)
                    {
                        if (!verified.IsValid)
                        {
                            // A definitive rejection clears the certificate and serial and saves
                            // the vault, so later runs fall through to the trial steps. Revoked
                            // mode is used when the server status was REVOKED or EXPIRED;
                            // otherwise the mode is LicenseExpired.
                            var wasSerial = vault.Serial;
                            vault.Certificate = null;
                            vault.Serial = string.Empty;
                            SaveVault(vault);

                            var revokedStatus = new LicenseStatus
                            {
                                Mode = verified.Revoked ? LicenseMode.Revoked : LicenseMode.LicenseExpired,
                                HardwareId = hwid,
                                Plan = "ONLINE",
                                MaskedSerial = MaskSerial(wasSerial),
                                StartedUtc = vault.TrialStartedUtc,
                                ExpiresUtc = vault.TrialExpiresUtc,
                                DaysRemaining = 0,
                                VerifiedOnline = true,
                                Message = verified.Error
                            };

                            CurrentStatus = revokedStatus;
                            return revokedStatus;
                        }

                        // A refreshed certificate replaces the stored one only if it passes the
                        // same signature, hardware ID and expiry checks. Otherwise the existing
                        // certificate and its status remain in effect.
                        if (verified.UpdatedCertificate != null &&
                            TryEvaluateCertificate(verified.UpdatedCertificate, hwid, now, out var refreshed, out _))
                        {
                            // Backend may return fresh Signature/ExpiresUtc metadata.
                            vault.Certificate = verified.UpdatedCertificate;
                            SaveVault(vault);

                            refreshed.VerifiedOnline = true;
                            CurrentStatus = refreshed;
                            return refreshed;
                        }
                    }
                }

                // An online-kind certificate that fails local evaluation does not return here; the
                // method goes on to the trial logic.
                if (strictSigned)
                {
                    CurrentStatus = strictStatus;
                    return strictStatus;
                }
            }

            // --- Server-assisted trial ---
            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                // The trial request is sent on every run that reaches this point, including runs
                // where the local trial has already ended.
                var onlineTrial = await RequestBackendTrialAsync(serverUrl, hwid, ct).ConfigureAwait(false);

                if (onlineTrial.ReachedServer)
                {
                    // Server time can only raise the mark. It is saved in the blocked or
                    // accepted-certificate branches; otherwise this run does not persist it.
                    if (onlineTrial.ServerUtc.HasValue && onlineTrial.ServerUtc.Value > vault.HighWaterMarkUtc)
                        vault.HighWaterMarkUtc = onlineTrial.ServerUtc.Value;

                    if (onlineTrial.Blocked)
                    {
                        SaveVault(vault);
                        var blockedStatus = new LicenseStatus
                        {
                            Mode = LicenseMode.Revoked,
                            HardwareId = hwid,
                            Plan = "TRIAL",
                            StartedUtc = vault.TrialStartedUtc,
                            ExpiresUtc = vault.TrialExpiresUtc,
                            DaysRemaining = 0,
                            VerifiedOnline = true,
                            Message = "Trial is unavailable for this PC. Contact MIROTIA support."
                        };
                        CurrentStatus = blockedStatus;
                        return blockedStatus;
                    }

                    // A trial certificate is accepted only if its signature is valid, its hardware
                    // ID equals this device exactly (ignoring case) and both of its dates parse.
                    if (onlineTrial.Certificate != null &&
                        LicenseService.VerifyCertificateSignature(
                            onlineTrial.Certificate.Payload,
                            onlineTrial.Certificate.Signature,
                            _embeddedPublicKeyPem) &&
                        string.Equals(onlineTrial.Certificate.Payload.Hwid, hwid, StringComparison.OrdinalIgnoreCase) &&
                        DateTime.TryParse(
                            onlineTrial.Certificate.Payload.IssuedUtc,
                            null,
                            DateTimeStyles.AdjustToUniversal,
                            out var trialIssued) &&
                        DateTime.TryParse(
                            onlineTrial.Certificate.Payload.ExpiresUtc,
                            null,
                            DateTimeStyles.AdjustToUniversal,
                            out var trialExpires))
                    {
                        // Server dates can only pull the trial start and expiry earlier, so a
                        // server response never lengthens the local trial window.
                        if (trialIssued < vault.TrialStartedUtc) vault.TrialStartedUtc = trialIssued;
                        if (trialExpires < vault.TrialExpiresUtc) vault.TrialExpiresUtc = trialExpires;
                        vault.Certificate = onlineTrial.Certificate;
                        SaveVault(vault);
                    }
                }
            }

            // --- Offline trial window (30 days from first run) ---
            var effectiveNow = vault.HighWaterMarkUtc > now ? vault.HighWaterMarkUtc : now;
            var timeLeft = vault.TrialExpiresUtc - effectiveNow;
            int days = timeLeft <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(timeLeft.TotalDays);
            bool isTrial = timeLeft > TimeSpan.Zero;

            var trialStatus = new LicenseStatus
            {
                Mode = isTrial ? LicenseMode.TrialActive : LicenseMode.TrialExpired,
                HardwareId = hwid,
                Plan = "TRIAL",
                StartedUtc = vault.TrialStartedUtc,
                ExpiresUtc = vault.TrialExpiresUtc,
                DaysRemaining = days,
                Message = isTrial
                    ? $"{days} day(s) remaining in trial."
                    : "Your trial has expired. Please activate a license key or token to continue using MIROTIA."
            };

            CurrentStatus = trialStatus;
            return trialStatus;
        }

        public async Task<LicenseActivationResult> ActivateAsync(string serialOrToken, string? licenseServerUrl = null, CancellationToken ct = default)
        {
            // A null input is treated as empty, and surrounding whitespace is removed before any
            // check.
            var userInput = (serialOrToken ?? string.Empty).Trim();
            var hwid = GetHardwareId();
            var now = _utcNowProvider();

            // Empty input returns the current status without reading or writing the vault.
            if (string.IsNullOrWhiteSpace(userInput))
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = "Please enter your license key or offline token.",
                    Status = CurrentStatus
                };
            }

            var vault = GetOrCreateVault(hwid, now);

            // --- Strict offline certificate activation ---
            if (userInput.StartsWith(MirotiaLicenseConstants.TokenPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The parse already checks the signature, hardware ID and expiry. The evaluation
                // below repeats those checks and builds the status; both pass their message back
                // unchanged on failure.
                if (!TryParseOfflineToken(userInput, hwid, now, out var cert, out var tokenError, _embeddedPublicKeyPem) || cert == null)
                    return new LicenseActivationResult { Success = false, Message = tokenError, Status = CurrentStatus };

                if (!TryEvaluateCertificate(cert, hwid, now, out var tokenStatus, out var tokenMsg))
                    return new LicenseActivationResult { Success = false, Message = tokenMsg, Status = CurrentStatus };

                // The stored serial comes from the signed payload, not from user input.
                // IsOfflineToken true keeps later runs from re-checking this certificate with the
                // server.
                vault.Serial = cert.Payload.Serial;
                vault.IsOfflineToken = true;
                vault.Certificate = cert;
                if (now > vault.HighWaterMarkUtc)
                    vault.HighWaterMarkUtc = now;

                SaveVault(vault);
                CurrentStatus = tokenStatus;
                return new LicenseActivationResult { Success = true, Message = $"License activated successfully! Plan: {tokenStatus.Plan}", Status = tokenStatus };
            }

            // After normalization the URL is empty only when the input was made entirely of
            // slashes, so this early return is rare.
            var serverUrl = NormalizeServerUrl(licenseServerUrl);
            if (string.IsNullOrWhiteSpace(serverUrl))
                return new LicenseActivationResult { Success = false, Message = "Offline token activation requires a token starting with MIROTIA_.", Status = CurrentStatus };

            // --- Online activation ---
            try
            {
                // The serial is upper-cased before sending; the machine name and client version
                // are sent along with the hardware ID.
                var request = new
                {
                    serial = userInput.ToUpperInvariant(),
                    hwid = hwid,
                    host = Environment.MachineName,
                    version = BuildClientVersion()
                };

                using var response = await _httpClient.PostAsJsonAsync(serverUrl + "/api/license/validate", request, JsonOptions, ct).ConfigureAwait(false);
                // The body is read as JSON before the status code is checked. A non-JSON error
                // body throws and is reported by the general catch with the exception message.
                var payload = await response.Content.ReadFromJsonAsync<ServerLicenseResponse>(JsonOptions, ct).ConfigureAwait(false);

                // A non-success code, a missing body, Ok false or a missing certificate are all
                // rejections. The server's error text is preferred, and otherwise the numeric HTTP
                // code is shown.
                if (!response.IsSuccessStatusCode || payload == null || !payload.Ok || payload.Certificate == null)
                    return new LicenseActivationResult { Success = false, Message = payload?.Error ?? $"Server rejected the license ({(int)response.StatusCode}).", Status = CurrentStatus };

                if (!TryEvaluateCertificate(payload.Certificate, hwid, now, out var onlineStatus, out var onlineMsg))
                    return new LicenseActivationResult { Success = false, Message = onlineMsg, Status = CurrentStatus };

                onlineStatus.VerifiedOnline = true;
                // The vault keeps the serial from the signed certificate, and IsOfflineToken false
                // makes later runs re-check it with the server.
                vault.Serial = payload.Certificate.Payload.Serial;
                vault.IsOfflineToken = false;
                vault.Certificate = payload.Certificate;
                // Server time can only raise the high-water mark, which makes a later clock
                // rollback detectable.
                if (payload.ServerUtc.HasValue && payload.ServerUtc.Value > vault.HighWaterMarkUtc)
                    vault.HighWaterMarkUtc = payload.ServerUtc.Value;

                SaveVault(vault);
                CurrentStatus = onlineStatus;
                return new LicenseActivationResult { Success = true, Message = $"License activated successfully! Plan: {onlineStatus.Plan}", Status = onlineStatus };
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Timeouts and cancellation through ct also raise TaskCanceledException, so they
                // get this same network message.
                return new LicenseActivationResult { Success = false, Message = "Network error. Cannot reach the license server for serial activation.", Status = CurrentStatus };
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult { Success = false, Message = ex.Message, Status = CurrentStatus };
            }
        }

        /// <summary>
        /// Removes only the license fields. Trial dates and the high-water mark stay, so
        /// deactivating does not restart the trial, and CurrentStatus stays as it was until the
        /// next refresh.
        /// </summary>
        public void DeactivateLocal()
        {
            var hwid = GetHardwareId();
            var now = _utcNowProvider();
            var vault = GetOrCreateVault(hwid, now);
            vault.Serial = string.Empty;
            vault.IsOfflineToken = false;
            vault.Certificate = null;
            SaveVault(vault);
        }

        /// <summary>
        /// Refreshing re-runs the full check sequence, including the server requests.
        /// </summary>
        public Task<LicenseStatus> RefreshStatusAsync(string? licenseServerUrl = null, CancellationToken ct = default)
        {
            return InitializeAndVerifyAsync(licenseServerUrl, ct);
        }

        #region Private helpers (async + offline)
        /// <summary>
        /// Maps the verify endpoint to three outcomes: a 403 is a definitive rejection, a success
        /// with Ok true is confirmation, and every other case counts as not reached.
        /// </summary>
        private async Task<OnlineVerifyOutcome> VerifyWithServerAsync(
            string serverUrl,
            string serial,
            string hwid,
            CancellationToken ct)
        {
            try
            {
                var request = new { serial = serial, hwid = hwid };
                using var response = await _httpClient.PostAsJsonAsync(serverUrl + "/api/license/verify", request, JsonOptions, ct).ConfigureAwait(false);
                // The body is read before the status is checked, so a 403 whose body is not JSON
                // throws and is treated as not reached rather than rejected.
                var payload = await response.Content.ReadFromJsonAsync<ServerLicenseResponse>(JsonOptions, ct).ConfigureAwait(false);

                // A 403 always means the license is invalid. Revoked is set only for REVOKED or
                // EXPIRED status text.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new OnlineVerifyOutcome
                    {
                        ReachedServer = true,
                        IsValid = false,
                        Revoked = string.Equals(payload?.Status, "REVOKED", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(payload?.Status, "EXPIRED", StringComparison.OrdinalIgnoreCase),
                        Error = payload?.Error ?? "Server rejected the vault."
                    };
                }

                if (response.IsSuccessStatusCode && payload?.Ok == true)
                {
                    return new OnlineVerifyOutcome
                    {
                        ReachedServer = true,
                        IsValid = true,
                        UpdatedCertificate = payload.Certificate
                    };
                }

                // Unexpected response; treat as "no confirmation" so offline data stays usable.
                return new OnlineVerifyOutcome { ReachedServer = false };
            }
            catch
            {
                // Network errors, timeouts, cancellation and parse failures all count as not
                // reached, so the local certificate is still used.
                return new OnlineVerifyOutcome { ReachedServer = false };
            }
        }

        /// <summary>
        /// Sends the trial start request. Only a 2xx or a 403 that carries a JSON body counts as
        /// reaching the server.
        /// </summary>
        private async Task<OnlineTrialOutcome> RequestBackendTrialAsync(string serverUrl, string hwid, CancellationToken ct)
        {
            try
            {
                var request = new { hwid = hwid, clientVersion = BuildClientVersion() };
                using var response = await _httpClient.PostAsJsonAsync(serverUrl + "/api/trial/start", request, JsonOptions, ct).ConfigureAwait(false);
                var payload = await response.Content.ReadFromJsonAsync<ServerLicenseResponse>(JsonOptions, ct).ConfigureAwait(false);

                // Without a body there is nothing to act on, so the result is treated as not
                // reached.
                if (payload == null)
                    return new OnlineTrialOutcome { ReachedServer = false };

                return new OnlineTrialOutcome
                {
                    ReachedServer = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Forbidden,
                    Blocked = string.Equals(payload.Status, "BLOCKED", StringComparison.OrdinalIgnoreCase),
                    ServerUtc = payload.ServerUtc,
                    Certificate = payload.Certificate
                };
            }
            catch
            {
                // Any failure leaves the local trial window as the only source of the trial
                // status.
                return new OnlineTrialOutcome { ReachedServer = false };
            }
        }

        /// <summary>
        /// Loads both stored copies, picks one and folds in the other copy's registry-held dates.
        /// It rebinds the vault to this device and writes the result back to both places, all under
        /// the vault lock.
        /// </summary>
        private VaultState GetOrCreateVault(string hwid, DateTime now)
        {
            lock (_vaultLock)
            {
                var fileVault = TryLoadVaultFromFile();
                var registryVault = TryLoadVaultFromRegistry();

                VaultState effectiveVault;
                // The file copy is used unless it has no serial and the registry copy has one. The
                // registry copy's earlier trial start and expiry and its later high-water mark are
                // then applied.
                if (fileVault != null && registryVault != null)
                {
                    // Pick the richer vault (prefer one that has a serial over a mere trial)
                    effectiveVault = string.IsNullOrWhiteSpace(fileVault.Serial) && !string.IsNullOrWhiteSpace(registryVault.Serial)
                        ? registryVault
                        : fileVault;

                    // Never extend trial when comparing two vaults
                    if (registryVault.TrialStartedUtc < effectiveVault.TrialStartedUtc)
                        effectiveVault.TrialStartedUtc = registryVault.TrialStartedUtc;
                    if (registryVault.TrialExpiresUtc < effectiveVault.TrialExpiresUtc)
                        effectiveVault.TrialExpiresUtc = registryVault.TrialExpiresUtc;
                    if (registryVault.HighWaterMarkUtc > effectiveVault.HighWaterMarkUtc)
                        effectiveVault.HighWaterMarkUtc = registryVault.HighWaterMarkUtc;
                }
                else if (fileVault != null)
                {
                    effectiveVault = fileVault;
                }
                else if (registryVault != null)
                {
                    effectiveVault = registryVault;
                }
                else
                {
                    // A new 30-day trial starts only when neither copy can be read: both are
                    // absent, fail to decrypt, or fail the integrity hash.
                    effectiveVault = new VaultState
                    {
                        HardwareId = hwid,
                        TrialStartedUtc = now,
                        TrialExpiresUtc = now.AddDays(30),
                        HighWaterMarkUtc = now
                    };
                }

                // Clear any certificate/serial that was bound to a different PC
                if (!string.Equals(effectiveVault.HardwareId, hwid, StringComparison.OrdinalIgnoreCase))
                {
                    // A vault from another device keeps its trial dates and high-water mark but
                    // loses its serial, token flag and certificate, and is then bound to this
                    // hardware ID.
                    effectiveVault.Serial = string.Empty;
                    effectiveVault.IsOfflineToken = false;
                    effectiveVault.Certificate = null;
                    effectiveVault.HardwareId = hwid;
                }

                // Saving here keeps the file and registry copies identical after every load.
                SaveVaultNoLock(effectiveVault);
                return effectiveVault;
            }
        }

        /// <summary>
        /// Takes the same lock as GetOrCreateVault. Monitor locks are reentrant, so calling this
        /// while already holding the lock does not deadlock.
        /// </summary>
        private void SaveVault(VaultState state)
        {
            lock (_vaultLock)
                SaveVaultNoLock(state);
        }

        private void SaveVaultNoLock(VaultState state)
        {
            try
            {
                // The hash is set before serializing so that the stored IntegrityHash matches the
                // stored fields; TryParseEncryptedVault checks this on load.
                state.IntegrityHash = ComputeIntegrityHash(state);
                var json = JsonSerializer.Serialize(state, JsonOptions);
                var plaintext = Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectWithDpapi(plaintext);

                // The file is written first. If that write throws, the registry copy is not
                // updated in this call.
                File.WriteAllBytes(_vaultFilePath, encrypted);

                using var key = Registry.CurrentUser.CreateSubKey(_registrySubKey);
                // The registry holds the same encrypted bytes as the file, encoded as a base64
                // string.
                key?.SetValue(RegistryValueName, Convert.ToBase64String(encrypted), RegistryValueKind.String);
            }
            catch
            {
                // Best-effort persistence; license state still resolved from memory.
            }
        }

        private VaultState? TryLoadVaultFromFile()
        {
            try
            {
                // A missing file and any read or parse failure both return null, which the merge
                // treats as no copy.
                if (!File.Exists(_vaultFilePath)) return null;
                return TryParseEncryptedVault(File.ReadAllBytes(_vaultFilePath));
            }
            catch
            {
                return null;
            }
        }

        private VaultState? TryLoadVaultFromRegistry()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(_registrySubKey);
                var b64 = key?.GetValue(RegistryValueName)?.ToString();
                // A missing key, a missing value or an empty value counts as no copy; invalid
                // base64 throws and also returns null.
                if (string.IsNullOrWhiteSpace(b64)) return null;
                return TryParseEncryptedVault(Convert.FromBase64String(b64));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when decryption fails, the JSON does not bind, or the stored hash differs
        /// from the recomputed one. Callers treat every one of these cases as an absent vault.
        /// </summary>
        private static VaultState? TryParseEncryptedVault(byte[] encrypted)
        {
            try
            {
                var plain = LicenseService.UnprotectWithDpapi(encrypted);
                var json = Encoding.UTF8.GetString(plain);
                var deserialized = JsonSerializer.Deserialize<VaultState>(json, JsonOptions);
                if (deserialized == null) return null;

                // The hash is recomputed from the deserialized fields; the IntegrityHash field
                // itself is not part of the input.
                string expectedHash = ComputeIntegrityHash(deserialized);
                if (!string.Equals(deserialized.IntegrityHash, expectedHash, StringComparison.Ordinal))
                {
                    // Tampered or truncated vault payload
                    return null;
                }

                return deserialized;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the fields with '|' in a fixed order. Dates use the round-trip "O" format and the
        /// bool prints as True or False. The result is hashed with SHA-256 and returned as
        /// uppercase hex; the certificate's payload enters only through its signature.
        /// </summary>
        private static string ComputeIntegrityHash(VaultState state)
        {
            string canonical =
                $"{state.HardwareId}|{state.TrialStartedUtc:O}|{state.TrialExpiresUtc:O}|{state.HighWaterMarkUtc:O}|{state.Serial}|{state.IsOfflineToken}|{state.Certificate?.Signature ?? string.Empty}";
            byte[] digest = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
            return Convert.ToHexString(digest);
        }

        private static bool VaultHwidMatchesDevice(string vaultHwid, string deviceHwid)
        {
            // The wildcard check is an exact, case-sensitive match; any other value must equal the
            // device ID, ignoring case.
            if (vaultHwid == MirotiaLicenseConstants.LegacyWildcardHwid) return true;
            return string.Equals(vaultHwid, deviceHwid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trimmed serials of 8 characters or fewer are returned unmasked. Longer ones keep the
        /// first 5 and last 4 characters, so "ABCDE-12345-WXYZ" becomes "ABCDE-****-****-WXYZ".
        /// </summary>
        private static string MaskSerial(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return string.Empty;
            string trimmed = serial.Trim();
            if (trimmed.Length <= 8) return trimmed;
            return trimmed[..5] + "-****-****-" + trimmed[^4..];
        }
        #endregion
    }
}
