/*
 * Decides whether a path may be deleted automatically. It passes only if it resolves to a full
 * path, is longer than a drive root, is neither in nor under any listed user or system folder, and
 * lies strictly below one of the caller's allowed roots.
 */
namespace MIROTIA.Infrastructure.Security;

public static class PathSafetyValidator
{
    private static readonly string[] ProtectedRoots =
    {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
    };

    public static bool IsSafeForAutomaticTempDeletion(string candidatePath, IEnumerable<string> allowedRoots)
    {
        if (string.IsNullOrWhiteSpace(candidatePath)) return false;
        string full;
        try { full = Path.GetFullPath(candidatePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return false; }

        // Trailing separators are already trimmed, so "C:\" becomes "C:" (length 2) and is
        // rejected.
        if (full.Length <= 3) return false; // drive root like C:\

        foreach (var protectedRoot in ProtectedRoots.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            var root = Path.GetFullPath(protectedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending the separator stops sibling names from matching: with root
            // C:\Users\a\Documents, C:\Users\a\DocumentsOld is not treated as protected.
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        foreach (var allowed in allowedRoots)
        {
            if (string.IsNullOrWhiteSpace(allowed)) continue;
            var root = Path.GetFullPath(allowed).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only descendants match, so the allowed root itself returns false.
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
