/*
 * Reads storage details from the local machine: a snapshot of every ready drive with its label,
 * file system, type and byte counts, and a search under one folder for files at or above a size
 * threshold. The drive listing runs on the caller's thread and returns an already-completed task.
 * The file search runs on a thread-pool task and walks the folder tree with an explicit stack.
 * Both methods skip any entry that throws and keep going, so a partial result comes back instead
 * of an error, and only cancellation escapes.
 */
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.Services.Storage;

public sealed class StorageService : IStorageService
{
    public Task<IReadOnlyList<DriveStorageInfo>> GetDrivesAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var list = new List<DriveStorageInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Drives that are not ready are skipped before any size or format property is
                // read, because those properties throw on such drives.
                if (!d.IsReady)
                    continue;
                // A drive name such as "C:\" is stored as "C:" once its trailing backslash is
                // trimmed, and a blank volume label is replaced by the ew.fp.aa() text.
                list.Add(new DriveStorageInfo
                {
                    DriveLetter = d.Name.TrimEnd('\\'),
                    VolumeLabel = string.IsNullOrWhiteSpace(d.VolumeLabel) ? ew.fp.aa() : d.VolumeLabel,
                    FileSystem = d.DriveFormat,
                    DriveType = d.DriveType.ToString(),
                    TotalBytes = (ulong)d.TotalSize,
                    FreeBytes = (ulong)d.AvailableFreeSpace
                });
            }
            catch
            {
            }
        }
        return Task.FromResult<IReadOnlyList<DriveStorageInfo>>(list);
    }

    public Task<IReadOnlyList<LargeFileEntry>> FindLargeFilesAsync(
        string rootPath,
        long minSizeBytes = 100 * 1024 * 1024,
        int maxResults = 50,
        CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<LargeFileEntry>>(() =>
        {
            var list = new List<LargeFileEntry>();
            // A blank or nonexistent root gives an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
                return list;

            // The walk is depth-first with an explicit stack instead of recursion, so deep trees
            // do not grow the call stack.
            var stack = new Stack<string>();
            stack.Push(rootPath);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = stack.Pop();
                var folderName = Path.GetFileName(current);
                // A folder whose name matches any of the four ew.fp values, ignoring case, is
                // skipped along with everything beneath it, and this test applies to the root as
                // well.
                if (folderName.Equals(ew.fp.di(), StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals(ew.fp.dJ(), StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals(ew.fp.Cq(), StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals(ew.fp.dj(), StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    foreach (var filePath in Directory.EnumerateFiles(current))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            var fi = new FileInfo(filePath);
                            // Files smaller than minSizeBytes are skipped, while a file of exactly
                            // that size is kept; the default is 100 * 1024 * 1024 = 104,857,600
                            // bytes.
                            if (fi.Length < minSizeBytes)
                                continue;
                            list.Add(new LargeFileEntry
                            {
                                FileName = fi.Name,
                                FullPath = fi.FullName,
                                DirectoryPath = fi.DirectoryName ?? string.Empty,
                                Extension = fi.Extension.ToUpperInvariant(),
                                SizeBytes = fi.Length,
                                LastModifiedUtc = fi.LastWriteTimeUtc
                            });
                        }
                        catch
                        {
                        }
                    }

                    // Reparse points are not pushed, so links and junctions are never followed. If
                    // GetAttributes or the enumeration throws, the outer catch drops the rest of
                    // this folder's subfolders.
                    foreach (var dir in Directory.EnumerateDirectories(current))
                    {
                        var attrs = File.GetAttributes(dir);
                        if (attrs.HasFlag(FileAttributes.ReparsePoint))
                            continue;
                        stack.Push(dir);
                    }
                }
                catch
                {
                }
            }

            // Sorting happens only after the whole walk, so every match is held in memory until
            // then; for example, 200 matches with maxResults 50 return the 50 largest, largest
            // first.
            return list.OrderByDescending(x => x.SizeBytes).Take(maxResults).ToList();
        }, ct);
}
