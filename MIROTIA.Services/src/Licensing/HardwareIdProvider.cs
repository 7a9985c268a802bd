/*
 * Derives a stable per-machine identifier by reading motherboard, system-product and first-disk
 * identifiers over WMI plus the registry MachineGuid. It normalises the four parts, joins them
 * with "|", and hashes the result with SHA-256. The digest is cut into six dash-separated groups
 * of four hex characters. Every source read swallows its own failure and yields an empty string,
 * so a missing source only drops that part from the input. GetHardwareId serves the first result
 * for the rest of the process, while ComputeHardwareId recomputes on every call.
 */
namespace MIROTIA.Services.Licensing;

using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Makineye özgü donanım kimliği üretir — WMI kaynakları ve MachineGuid birleştirilip SHA-256 ile
/// özetlenir, XXXX-XXXX-XXXX-XXXX-XXXX-XXXX biçiminde (6 blok, büyük harf hex) döner.
/// <para>
/// Sonuç <see cref="System.Lazy{T}"/> ile bir kez hesaplanır ve süreç boyunca önbellekte tutulur.
/// Tüm kaynaklar boş kalırsa makine adı ve işlemci sayısı kullanılır.
/// </para>
/// </summary>
public static class HardwareIdProvider
{
    /// <summary>
    /// ExecutionAndPublication runs ComputeHardwareId at most once even when several threads ask at
    /// the same time, so the WMI and registry reads are not repeated.
    /// </summary>
    private static readonly Lazy<string> s_cached = new(ComputeHardwareId, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Önbellekteki donanım kimliği, XXXX-XXXX-XXXX-XXXX-XXXX-XXXX biçiminde.</summary>
    public static string GetHardwareId() => s_cached.Value;

    /// <summary>Donanım kimliğini WMI ve kayıt defteri kaynaklarından türetir.</summary>
    public static string ComputeHardwareId()
    {
        // Only SerialNumber and Product are read here. Any change in a source value, such as a
        // replaced disk, changes the hash and so the whole identifier.
        var board = ReadWmiFirst("SELECT SerialNumber, Manufacturer, Product FROM Win32_BaseBoard",
            "SerialNumber", "Product");
        var systemProduct = ReadWmiFirst("SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct",
            "UUID", "IdentifyingNumber");
        var disk = ReadWmiFirst("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0", "SerialNumber");
        var machineGuid = TryReadMachineGuid();

        // Her parçayı normalleştirip birleştir.
        var combined = string.Join(OsTextKeys.N0, new[]
        {
            Normalize(board),
            Normalize(systemProduct),
            Normalize(disk),
            Normalize(machineGuid),
        });

        // Stripping the separators tells apart "nothing was read" from "some part was read". For
        // example, four empty parts give "|||", which becomes empty, so the machine name and
        // processor count are used instead, as in "NAME|8|fallback".
        if (string.IsNullOrWhiteSpace(combined.Replace(OsTextKeys.N0, string.Empty)))
        {
            // Tüm kaynaklar boş — makine adı ve işlemci sayısıyla deterministik geri dönüş.
            combined = string.Concat(Environment.MachineName, OsTextKeys.N0, Environment.ProcessorCount.ToString(), OsTextKeys.N1);
        }

        // SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
        // characters. Only the first 24 are used: six groups of four, or 96 bits of the digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        var hardwareId = string.Concat(
            hash[..4], OsTextKeys.N2, hash[4..8], OsTextKeys.N2, hash[8..12],
            OsTextKeys.N2, hash[12..16], OsTextKeys.N2, hash[16..20], OsTextKeys.N2, hash[20..24]);
        return hardwareId;
    }

    private static string Normalize(string? value)
    {
        // Null or whitespace-only parts become empty so they add nothing between the separators.
        // Upper-casing makes values that differ only in case hash the same way.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Returns the requested properties of the first WMI object that has at least one usable value,
    /// joined with a space, for example "SN123 BOARD-X". Objects with no usable values are passed
    /// over. A query that fails or finds nothing returns an empty string.
    /// </summary>
    private static string ReadWmiFirst(string queryText, params string[] props)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(queryText);
            foreach (ManagementObject mo in searcher.Get())
            {
                var pieces = new List<string>(props.Length);
                foreach (var prop in props)
                {
                    var raw = mo[prop]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Placeholder values reported by firmware (matched without regard to case) are
                    // dropped, so they do not feed the same filler text into the hash on different
                    // machines.
                    if (raw.Equals(OsTextKeys.N3, StringComparison.OrdinalIgnoreCase)) continue;
                    if (raw.Equals(OsTextKeys.N4, StringComparison.OrdinalIgnoreCase)) continue;
                    if (raw.Equals(OsTextKeys.N5, StringComparison.OrdinalIgnoreCase)) continue;
                    pieces.Add(raw);
                }
                if (pieces.Count > 0) return string.Join(OsTextKeys.N6, pieces);
            }
        }
        catch
        {
        }
        return string.Empty;
    }

    private static string TryReadMachineGuid()
    {
        try
        {
            // Asking for the 64-bit view reads the same MachineGuid whether the process runs as
            // 32-bit or 64-bit. Any registry failure returns an empty part instead of stopping the
            // identifier.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = hklm.OpenSubKey(OsTextKeys.N9);
            var value = crypto?.GetValue(OsTextKeys.N10)?.ToString()?.Trim();
            return value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>HardwareIdProvider'ın dizge sabitleri.</summary>
internal static class OsTextKeys
{
    public const string N0 = "|";
    public const string N1 = "|fallback";
    public const string N2 = "-";
    public const string N3 = "Unknown";
    public const string N4 = "None";
    public const string N5 = "To be filled by O.E.M.";
    public const string N6 = " ";
    public const string N9 = @"SOFTWARE\Microsoft\Cryptography";
    public const string N10 = "MachineGuid";
}
