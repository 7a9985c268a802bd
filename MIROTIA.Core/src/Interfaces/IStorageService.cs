/*
 * Enumerates drives and searches under a root path for large files, returning a capped list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IStorageService
{
    Task<IReadOnlyList<DriveStorageInfo>> GetDrivesAsync(CancellationToken ct = default);

    /// <summary>
    /// The default minimum is 100L * 1024 * 1024 = 104,857,600 bytes (100 MiB), and at most 50
    /// results are requested.
    /// </summary>
    Task<IReadOnlyList<LargeFileEntry>> FindLargeFilesAsync(
        string rootPath,
        long minSizeBytes = 100L * 1024 * 1024,
        int maxResults = 50,
        CancellationToken ct = default);
}
