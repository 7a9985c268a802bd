/*
 * Finds junk files in a fixed set of Windows temp and cache folders, then deletes a chosen subset
 * of them. ScanAsync builds a table of categories, each with a display path, a safety level and an
 * enumerator. It runs the enumerators one after another and turns each result into a
 * JunkCategoryItem that carries the list of files found. CleanAsync takes those items back, which
 * is why scanning has to come first. For each selected item it deletes the recorded files that the
 * path validator accepts against the allowed roots, or empties the Recycle Bin through the shell
 * API, and then saves one summary through the history service.
 */
using System.Runtime.InteropServices;
using MIROTIA.Core.Enums;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
using MIROTIA.Infrastructure.Security;

namespace MIROTIA.Services.Cleaning;

/// <summary>
/// Temp and cache file analyzer and file remover.
/// Deletion is restricted to an allow-list of root folders.
/// </summary>
public sealed class CleaningService : ICleaningService
{
    /// <summary>
    /// Receives exactly one summary at the end of every CleanAsync call, including a cancelled one.
    /// </summary>
    private readonly IHistoryService _historyService;

    public CleaningService(IHistoryService historyService) => _historyService = historyService;

    /// <summary>
    /// Scans Windows system junk and temporary folders, accumulating file counts, sizes, and the list of found files.
    /// </summary>
    public async Task<IReadOnlyList<JunkCategoryItem>> ScanAsync(bool deepScan, IProgress<ScanProgressReport>? progress = null, CancellationToken ct = default)
    {
        // Path is used only as the display text. The enumerator receives the scan token, although
        // the Recycle entry ignores it.
        var definitions = new List<(string Id, string NameKey, string DescKey, string Path, SafetyLevel Safety, Func<CancellationToken, (long Count, long Size, List<string> Files)> Enumerator)>
        {
            ("UserTp", "UserTempFolder", "UserTempDesc", UserTempDir, SafetyLevel.Safe,
                token => AnalyzeFilesAndCollect(UserTempDir, "*", token)),

            ("WindowsTp", "WindowsSystemTemp", "WindowsTempDesc", WindowsTempDir, SafetyLevel.Safe,
                token => AnalyzeFilesAndCollect(WindowsTempDir, "*", token)),

            ("ExplCache", "WinExplThumbCache", "ExplCacheDesc", ExplorerCacheDir, SafetyLevel.Safe,
                token => AnalyzeFilesAndCollect(ExplorerCacheDir, "*.db", token)),

            ("CrashDumps", "SysCrashMemDumps", "CrashDumpDesc", CrashDumpsDir, SafetyLevel.Safe,
                token => AnalyzeFilesAndCollect(CrashDumpsDir, "*", token)),

            ("Recycle", "RecycleBin", "RecycleDesc", "Shell Recycle Bin Root", SafetyLevel.Cautious,
                _ => AnalyzeRecycleBin())
        };

        // Deep scan adds the browser caches as Cautious, so they start unselected.
        if (deepScan)
        {
            // Browser Cache Candidates (Cautious)
            definitions.Add(("EdgeCache", "MsEdgeBrowserCache", "EdgeCacheDesc", EdgeCacheDir, SafetyLevel.Cautious,
                token => AnalyzeFilesAndCollect(EdgeCacheDir, "*", token)));

            definitions.Add(("ChromeCache", "GoogleChromeCache", "EdgeCacheDesc", ChromeCacheDir, SafetyLevel.Cautious,
                token => AnalyzeFilesAndCollect(ChromeCacheDir, "*", token)));
        }

        var scannedItems = new List<JunkCategoryItem>();
        long totalFilesFound = 0L;
        long totalEstBytes = 0L;

        // Categories run one at a time, so the progress totals below grow in definition order.
        for (int i = 0; i < definitions.Count; i++)
        {
            var def = definitions[i];
            ct.ThrowIfCancellationRequested();

            // Passing ct to Task.Run throws if the token is already cancelled before the work
            // starts. AnalyzeFilesAndCollect also rethrows cancellation while it is enumerating,
            // so ScanAsync ends with OperationCanceledException instead of returning partial
            // results.
            var (count, bytes, files) = await Task.Run(() => def.Enumerator(ct), ct);
            totalFilesFound += count;
            totalEstBytes += bytes;

            // Only Safe categories come back preselected, so the Recycle Bin and browser caches
            // must be opted into explicitly.
            scannedItems.Add(new JunkCategoryItem
            {
                Id = def.Id,
                NameKey = def.NameKey,
                DescriptionKey = def.DescKey,
                TargetPathDisplay = def.Path,
                Safety = def.Safety,
                IsSelected = def.Safety == SafetyLevel.Safe,
                FileCount = count,
                EstimatedBytes = bytes,
                DiscoveredFiles = files
            });

            // Percent is based on the number of categories, not bytes. With five categories, the
            // report after the second one is 40.
            progress?.Report(new ScanProgressReport
            {
                CurrentCategory = def.NameKey,
                FilesAnalyzed = totalFilesFound,
                EstimatedRecoverableBytes = totalEstBytes,
                PercentComplete = (i + 1.0) / definitions.Count * 100.0
            });
        }

        return scannedItems;
    }

    /// <summary>
    /// Deletes the files of the selected categories, restricted to the allowed root paths, and records the result in history.
    /// </summary>
    public async Task<CleanSummaryResult> CleanAsync(IEnumerable<JunkCategoryItem> selectedCategories, IProgress<CleanProgressReport>? progress = null, CancellationToken ct = default)
    {
        // Items the user deselected are dropped here, so their counts never enter the totals.
        var targetList = selectedCategories.Where(c => c.IsSelected).ToList();
        // AllowedRoots builds a new array on each access, so it is read once and reused for every
        // file.
        var allowedRoots = AllowedRoots;

        // This total is the progress denominator. It is wrapped in Math.Max(1, …) when reported so
        // an empty selection never gives a zero total.
        long totalFilesToProcessCount = targetList.Sum(c => c.FileCount);
        long estimatedBytes = targetList.Sum(c => c.EstimatedBytes);

        long filesProcessed = 0L;
        long removed = 0L;
        long skipped = 0L;
        long failedOps = 0L;
        long bytesFreed = 0L;

        var processedIds = new List<string>();
        var notes = new List<string>();
        bool wasCancelled = false;

        foreach (var cat in targetList)
        {
            // Cancellation is checked between categories. Breaking out still produces and saves a
            // summary of the work done so far.
            if (ct.IsCancellationRequested)
            {
                wasCancelled = true;
                break;
            }

            // The Id is recorded before the work starts, so a category interrupted partway still
            // appears as processed.
            processedIds.Add(cat.Id);

            // Recycle Bin items carry no file list. They are recognised by the same Id string that
            // ScanAsync assigns.
            if (cat.Id == "Recycle")
            {
                progress?.Report(new CleanProgressReport
                {
                    CurrentOperation = "Emptying the Recycle Bin...",
                    CurrentCategory = cat.NameKey,
                    FilesProcessed = filesProcessed,
                    TotalFiles = Math.Max(1L, totalFilesToProcessCount),
                    BytesFreedSoFar = bytesFreed
                });

                // No token goes to this Task.Run, so a cancel landing here does not throw; the
                // next category's check records it.
                var (success, freedBytes) = await Task.Run(() => EmptyRecycleBin(cat.EstimatedBytes));
                // On success, every item the scan counted is treated as removed, and the freed
                // bytes are the scan estimate rather than a measured value.
                if (success)
                {
                    bytesFreed += freedBytes;
                    removed += cat.FileCount;
                }
                else if (cat.EstimatedBytes > 0)
                {
                    // A failure counts only when the scan saw a non-empty bin.
                    failedOps++;
                    notes.Add("Failed to empty Recycle Bin.");
                }

                // The Recycle Bin's scanned item count is added whether or not emptying succeeded,
                // so the progress total stays consistent.
                filesProcessed += cat.FileCount;
            }
            else
            {
                // Uses the file list captured at scan time. A file deleted since then fails
                // fi.Exists and is counted as processed only, neither removed nor skipped.
                foreach (var filePath in cat.DiscoveredFiles)
                {
                    if (ct.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    // Strict path safety verification
                    if (!PathSafetyValidator.IsSafeForAutomaticTempDeletion(filePath, allowedRoots))
                    {
                        // A rejected path is never touched. It still advances filesProcessed but
                        // skips the progress report below.
                        skipped++;
                        filesProcessed++;
                        continue;
                    }

                    long size = 0L;
                    try
                    {
                        var fi = new FileInfo(filePath);
                        if (fi.Exists)
                        {
                            // The size is read before Delete so bytesFreed reflects what the file
                            // occupied.
                            size = fi.Length;
                            fi.Delete();

                            bytesFreed += size;
                            removed++;
                        }
                    }
                    catch (IOException)
                    {
                        // Locked or in-use files are treated as skipped, not failed.
                        skipped++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        skipped++;
                    }
                    catch
                    {
                        // Only exceptions other than IO and access errors count as failed
                        // operations.
                        failedOps++;
                    }

                    filesProcessed++;

                    // Reports every 25th processed file and on the final one. With 60 files,
                    // reports come at 25, 50 and 60. The count is cumulative across categories,
                    // including Recycle Bin counts.
                    if (filesProcessed % 25 == 0 || filesProcessed == totalFilesToProcessCount)
                    {
                        progress?.Report(new CleanProgressReport
                        {
                            CurrentOperation = Path.GetFileName(filePath),
                            CurrentCategory = cat.NameKey,
                            FilesProcessed = filesProcessed,
                            TotalFiles = Math.Max(1L, totalFilesToProcessCount),
                            BytesFreedSoFar = bytesFreed
                        });
                    }
                }
            }
        }

        var finalSummary = new CleanSummaryResult
        {
            CompletedAtUtc = DateTime.UtcNow,
            OperationType = "Deep File Cleaning",
            CategoriesProcessed = processedIds,
            EstimatedBytes = estimatedBytes,
            FreedBytes = bytesFreed,
            RemovedFilesCount = removed,
            SkippedFilesCount = skipped,
            FailedOperationsCount = failedOps,
            Notes = notes,
            Cancelled = wasCancelled
        };

        // The summary is saved before it is returned. If saving throws, the caller gets the
        // exception instead of the summary.
        await _historyService.AddCleaningRecordAsync(finalSummary);
        return finalSummary;
    }

    // ── Secure path resolution & directory mapping ─────────────────────

    private static string WindowsTempDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
    /// <summary>
    /// This comes from the current user's temp path, not a fixed location.
    /// </summary>
    private static string UserTempDir => Path.GetTempPath();
    private static string CrashDumpsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
    private static string ExplorerCacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");
    private static string EdgeCacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data", "Default", "Cache", "Cache_Data");
    private static string ChromeCacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default", "Cache", "Cache_Data");

    /// <summary>
    /// Lists the same folders as the scan definitions. The Recycle Bin is absent because its path
    /// never goes through the validator.
    /// </summary>
    private static string[] AllowedRoots => new[]
    {
        WindowsTempDir, UserTempDir, CrashDumpsDir, ExplorerCacheDir, EdgeCacheDir, ChromeCacheDir
    };

    // ── Filesystem Introspection & Iterative Metadata Sizes ──────────────

    private static (long Count, long Size, List<string> Files) AnalyzeFilesAndCollect(string path, string pattern, CancellationToken ct)
    {
        var files = new List<string>();
        long size = 0L;

        // A missing folder yields zero counts and an empty list rather than an error.
        if (!Directory.Exists(path))
            return (0, 0, files);

        // Only the "*" pattern recurses, so the Explorer "*.db" scan looks at the top folder
        // alone. Reparse points are skipped, so links are neither followed nor listed.
        var searchOpts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = pattern == "*",
            AttributesToSkip = FileAttributes.ReparsePoint // Skip junctions/symlinks
        };

        try
        {
            foreach (var filePath in Directory.EnumerateFiles(path, pattern, searchOpts))
            {
                // Checked once per file so a long enumeration can be cancelled.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var fi = new FileInfo(filePath);
                    // Length throws if the file disappeared or cannot be read. The add below is
                    // then skipped too, keeping the count and size in step.
                    size += fi.Length;
                    files.Add(filePath);
                }
                catch
                {
                    // Skip file if metadata locked/missing
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the broad catch below does not swallow cancellation.
            throw;
        }
        catch
        {
            // Skip directory prohibited by ACL
        }

        // Any other enumeration error stops the walk but keeps the files gathered up to that
        // point.
        return (files.Count, size, files);
    }

    private static (long Count, long Size, List<string> Files) AnalyzeRecycleBin()
    {
        // cbSize must hold the marshalled struct size before the call.
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        // A null root path asks about the bins on all drives, and a return value of 0 means
        // success. Any other result is reported as an empty bin.
        if (SHQueryRecycleBin(null!, ref info) == 0)
        {
            // No file names are listed. CleanAsync handles this category by Id rather than by file
            // list.
            return (info.InstanceCount, info.Size, new List<string>());
        }
        return (0, 0, new List<string>());
    }

    private static (bool Success, long RemovedBytes) EmptyRecycleBin(long totalBytesToRemove)
    {
        // The combined flags suppress the confirmation dialog, the progress window and the sound.
        int hr = SHEmptyRecycleBin(IntPtr.Zero, null!, SHERB_NOSOUND | SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI);
        // The second code is also accepted as success, following the inline note about an already
        // empty bin.
        bool success = hr == 0 || hr == unchecked((int)0x8000FFFF); // Or empty already
        // Freed bytes are reported only for a plain zero result. The other accepted code succeeds
        // with zero bytes.
        return (success, hr == 0 ? totalBytesToRemove : 0L);
    }

    // ── Win32 Shell API Interop ─────────────────────────────────────────

    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;

    /// <summary>
    /// Sequential layout with 8-byte packing puts the two 64-bit fields at the offsets the shell
    /// call expects after the 32-bit cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO
    {
        public uint cbSize;
        /// <summary>
        /// Total size in bytes of the items in the bin.
        /// </summary>
        public long Size;
        /// <summary>
        /// Number of items in the bin, which ScanAsync stores as the category's file count.
        /// </summary>
        public long InstanceCount;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
}
